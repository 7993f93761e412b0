using System;

namespace ValtaFen
{
    public static class Logger
    {
        /// <summary>
        /// optional listener for each logged line (level, message) - the setup window's console
        /// </summary>
        public static Action<char, string> LogCallBack { get; set; }

        public static void Log(char level, string message)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + level + " " + message);
            LogCallBack?.Invoke(level, message);
        }
    }
}
