using System.Windows.Forms;

namespace PIVPN.WindowsManager.Forms
{
    /// <summary>
    /// Common base of the application's forms.
    /// </summary>
    public class BaseForm : Form
    {
    }
}
