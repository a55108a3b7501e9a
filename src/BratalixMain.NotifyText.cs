using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;

using Microsoft.Win32.TaskScheduler;

using RestSharp;

namespace GarteNix
{
    public partial class BratalixMain : Form
    {
        /// <summary>
        /// Read by BratalixNotify when it is shown; its wording sets the pop-up's title and colour.
        /// </summary>
        public static string notifyText = "";
    }
}
