// Stand-in for the service's library MIRIVO.Cross.Logging: the log goes to standard output.
using System;

namespace MIRIVO.Cross.Logging
{
    public static class SysLoggingHelper
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
        }
    }
}
