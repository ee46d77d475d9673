// Stand-in for the MSDASC Data Links COM interop (the system's Data Link Properties dialog) and the
// ADODB connection it returns; neither is served by a registry, and there is no COM here.
// PromptNew shows a small dialog with a connection-string box: OK returns a connection carrying
// the string, Cancel (or closing the dialog) returns null.
using System.Windows.Forms;

namespace ADODB
{
    public interface _Connection
    {
        string ConnectionString { get; set; }
    }

    public class ConnectionClass : _Connection
    {
        public string ConnectionString { get; set; }
    }
}

namespace MSDASC
{
    public interface DataLinks
    {
        object PromptNew();
    }

    public class DataLinksClass : DataLinks
    {
        public object PromptNew()
        {
            using (var Dialog = new Form { Text = "Data Link Properties", Width = 420, Height = 140 })
            {
                var ConnectionStringBox = new TextBox { Name = "ConnectionString", Left = 10, Top = 10, Width = 380 };
                var OkButton = new Button { Text = "OK", Left = 230, Top = 50, DialogResult = DialogResult.OK };
                var CancelButton = new Button { Text = "Cancel", Left = 315, Top = 50, DialogResult = DialogResult.Cancel };
                Dialog.Controls.AddRange(new Control[] { ConnectionStringBox, OkButton, CancelButton });
                Dialog.AcceptButton = OkButton;
                Dialog.CancelButton = CancelButton;

                if (Dialog.ShowDialog() != DialogResult.OK)
                    return null;
                return new ADODB.ConnectionClass { ConnectionString = ConnectionStringBox.Text };
            }
        }
    }
}
