using System.Collections.Generic;

namespace NortaTo
{
    /// <summary>
    /// The answer of every portal call, as JavaScriptSerializer fills it. Each call sets only the
    /// members it needs.
    /// </summary>
    public class Result
    {
        public int success;
        public int code;
        public string message;
        public string token;
        public UserBoard user_board;
        public List<Profile> profiles;
        public Profile profile;
        public List<PauseOption> pause_options;
        public object data;
        public bool isException;
        public string path;
        public string[] files;
    }

    public class UserBoard
    {
        public string user_id;
    }
}
