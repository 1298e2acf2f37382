namespace RecCliPlugIn
{
    using System.Windows.Forms;

    /// <summary>
    /// RecCliProfile holds no settings, so the page holds no controls.
    /// </summary>
    public class RecCliProfilePage : Form
    {
    }
}
