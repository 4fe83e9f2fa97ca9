using System.IO;
using System.Windows.Forms;

namespace RMBrowseTool
{
    /// <summary>
    /// Shows the legal notices shipped in the program as the embedded Legal.txt.
    /// </summary>
    public partial class LegalDialog : Form
    {
        public LegalDialog()
        {
            InitializeComponent();
            using (var reader = new StreamReader(GetType().Assembly.GetManifestResourceStream("RMBrowseTool.Legal.txt")))
            {
                m_textBoxLegal.Text = reader.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            m_textBoxLegal.Select(0, 0);
        }
    }
}
