/*
 * Declares one call that shares a text under a given title.
 */
namespace Telnevex.Interfaces
{
    public interface IShare
    {
        void ShareText(string title, string text);
    }
}
