using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PIVPN.WindowsManager.Utils
{
    /// <summary>
    /// Helper per impostare il testo segnaposto (Cue Banner) su una TextBox tramite WinAPI.
    /// Ignora qualsiasi eccezione per non interrompere mai il flusso UI/backend.
    /// </summary>
    public static class CueBanner
    {
        private const uint ECM_FIRST = 0x1500;            // Edit Control Messages
        /// <summary>
        /// Evaluates to 0x1501.
        /// </summary>
        private const uint EM_SETCUEBANNER = ECM_FIRST + 1;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Imposta il cue banner su un controllo, se il testo non è vuoto.
        /// Non lancia mai eccezioni.
        /// </summary>
        public static void Set(Control ctrl, string text)
        {
            // Null or empty text makes this a no-op, so passing "" does not clear a banner already
            // set.
            if (ctrl == null || string.IsNullOrEmpty(text))
                return;

            // Reading ctrl.Handle creates the window handle if it does not exist yet, so this can
            // run before the form is shown.
            try
            {
                // wParam=1: continua a mostrare il cue banner quando la textbox ha il focus
                SendMessage(ctrl.Handle, EM_SETCUEBANNER, (IntPtr)1, text);
            }
            catch
            {
                // Ignora in silenzio per non bloccare il flusso
            }
        }
    }
}
