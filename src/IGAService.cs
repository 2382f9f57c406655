/*
 * Declares two tracking calls: one for a page name, one for an exception message and whether it
 * was fatal.
 */
namespace Telnevex
{
    public interface IGAService
    {
        void Track_App_Page(string page);
        void Track_App_Exception(string message, bool isFatal);
    }
}
