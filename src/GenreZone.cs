/*
 * Declares the visual kinds a clickable zone can take, such as danger.
 */
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Zentatra
{
    internal enum GenreZone { Principal, Secondaire, Fantome, Icone, Danger }
}
