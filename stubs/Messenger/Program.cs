// Stand-in for Windows Live Messenger itself: loads an add-in by the full name of its class from
// the assembly of that name in this folder, initializes it, lists it, and raises the options
// dialog and shutdown on typed commands.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Messenger;

namespace Messenger
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "WLMGS.Addin";
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll"));
            IMessengerAddIn addin = (IMessengerAddIn)assembly.CreateInstance(name);
            MessengerClient client = new MessengerClient();
            addin.Initialize(client);
            Console.WriteLine("Add-in: {0} - {1} (by {2})", client.AddInProperties.FriendlyName,
                              client.AddInProperties.Description, client.AddInProperties.Creator);
            Console.WriteLine("Commands: options, exit");
            string command;
            while ((command = Console.ReadLine()) != null)
            {
                if (command.Trim() == "options")
                    client.RaiseShowOptionsDialog();
                else if (command.Trim() == "exit")
                    break;
            }
            client.RaiseShutdown();
        }
    }
}
