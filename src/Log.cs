using System;

namespace OskKeyboard
{
    public static class Log
    {
        public static void LogInfo(string message)
        {
            Console.WriteLine(message);
        }
    }
}
