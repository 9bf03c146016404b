// Stand-in for the service's library MIRIVO.Bg.CommonLib.BackgroundSysPipe: the pipe between the
// service and its clients. A client's command is handed over by Receive, and what is sent back to
// the client is written to standard output.
using System;

namespace MIRIVO.Bg.CommonLib.BackgroundSysPipe
{
    public enum Command
    {
        RequestElpOnOff = 9,
        RequestElpSupport = 10,
        ResponseElpSupport,
    }

    public class CommandEventArgs : EventArgs
    {
        public Command Command { get; set; }
        public Type ContentType { get; set; }
        public object Content { get; set; }
    }

    public static class SysPipeServer
    {
        public static event EventHandler<CommandEventArgs> OnCommandReceived;

        /// <summary>
        /// Hands a client's command to the modules that listen on the pipe.
        /// </summary>
        public static void Receive(Command command, object content)
        {
            OnCommandReceived?.Invoke(null, new CommandEventArgs
            {
                Command = command,
                ContentType = content?.GetType(),
                Content = content
            });
        }

        public static void SendToClient(Command command, object content)
        {
            Console.WriteLine($"{command} {content}");
        }
    }
}
