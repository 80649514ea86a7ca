// Stand-in for Messenger's add-in API assembly (MessengerClient.dll): only what WLMGS calls, and the
// two Raise methods with which the Messenger stand-in (stubs/Messenger) raises its events.
using System;

namespace Microsoft.Messenger
{
    public interface IMessengerAddIn
    {
        void Initialize(MessengerClient messenger);
    }

    public class AddInProperties
    {
        public string Creator;
        public string Description;
        public string FriendlyName;
    }

    public class IncomingTextMessageEventArgs : EventArgs
    {
    }

    public class MessengerClient
    {
        bool disposed;
        public AddInProperties AddInProperties = new AddInProperties();
        public event EventHandler<IncomingTextMessageEventArgs> IncomingTextMessage;
        public event EventHandler Shutdown;
        public event EventHandler ShowOptionsDialog;

        public void RaiseShowOptionsDialog()
        {
            Raise(ShowOptionsDialog);
        }
        public void RaiseShutdown()
        {
            Raise(Shutdown);
        }
        void Raise(EventHandler handler)
        {
            if (disposed)
                throw new ObjectDisposedException("MessengerClient");
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
        public void Dispose()
        {
            disposed = true;
        }
    }
}
