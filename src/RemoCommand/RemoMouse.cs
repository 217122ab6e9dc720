/*
 * Stores another user's latest mouse message in the window's OtherMice table, keyed by username.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using RemoSharpRhino.RemoCommand;
using RemoSharpRhino.UI;

namespace RemoSharpRhino.RemoCommand
{
    public class RemoMouse : RemoCommand
    {
        public int x;
        public int y;
        public int r;
        public int g;
        public int b;
        public int a;

        public RemoMouse() { }
        public RemoMouse(string username, string session_id, int x, int y, int r, int g, int b, int a)
        {
            this.username = username;
            this.session_id = session_id;
            this.command_type = CommandType.Mouse;
            this.x = x;
            this.y = y;
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;

        }

        /// <summary>
        /// Does nothing without a window; otherwise a newer message from the same username replaces
        /// the stored one, so the table keeps at most one entry per user.
        /// </summary>
        public void Execute(RemoSharpWindow sender)
        {
            if (sender is null) return;
            if (sender.OtherMice.ContainsKey(this.username)) sender.OtherMice[this.username] = this;
            else sender.OtherMice.Add(this.username, this);
        }
    }
}
