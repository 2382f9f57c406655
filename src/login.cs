/*
 * login is the table row that LocalDB matches by usuario and clave and whose id and rol it
 * returns. root_login has no sqlite-net attributes and groups a token, its duration, a login and a
 * message.
 */
using System;
using SQLite;

namespace Telnevex
{
    public class login
    {
        [PrimaryKey]
        public int id { get; set; }
        public string usuario { get; set; }
        public string clave { get; set; }
        public string email { get; set; }
        public string sector { get; set; }
        public string rol { get; set; }
        public DateTime record_update { get; set; }
        public string record_status { get; set; }
        public string token { get; set; }
    }
    public class root_login
    {
        public string token { get; set; }
        public string token_duration { get; set; }
        public login user { get; set; }
        public string msg { get; set; }
    }
}
