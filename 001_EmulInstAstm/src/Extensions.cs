using System;

namespace EmulInstAstm
{
    public static class Extensions
    {
        #region Method

        public static void InvokeIfRequired<T>(this T c, Action<T> act) where T: System.Windows.Forms.Control
        {
            // A null control makes the call a no-op, so act never runs.
            if (c == null) return;
            // Invoke blocks the calling thread until act has run on the control's UI thread.
            if (c.InvokeRequired) c.Invoke(new Action(() => act(c)));
            else act(c);
        }

        #endregion
    }
}
