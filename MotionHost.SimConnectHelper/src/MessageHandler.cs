/*
 * Hosts a native window that raises MessageReceived for message 0x402 (WM_USER + 2) and passes
 * other messages to default handling; call CreateHandle first and Stop to tear it down.
 */
using System;
using System.Windows.Forms;

namespace MotionHost.SimConnectHelper
{
    public class MessageHandler : NativeWindow
    {
        private const int WmUserSimConnect = 0x400 + 2;

        public event EventHandler<System.Windows.Forms.Message> MessageReceived;

        public void CreateHandle()
        {
            this.CreateHandle(new CreateParams());
        }

        protected override void WndProc(ref System.Windows.Forms.Message msg)
        {
            // With no subscribers, even 0x402 falls through to default handling.
            if (msg.Msg == WmUserSimConnect && MessageReceived != null)
            {
                try
                {
                    // Handler exceptions are swallowed here and never leave the window procedure.
                    MessageReceived?.DynamicInvoke(this, msg);
                }
                catch
                { /* Don't care */ };
            }
            else
            {
                base.WndProc(ref msg);
            }
        }

        public void Stop()
        {
            DestroyHandle();
            ReleaseHandle();
        }
    }
}
