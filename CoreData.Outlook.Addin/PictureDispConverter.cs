using System.Drawing;
using System.Windows.Forms;

namespace CoreData.Outlook.Addin
{
    /// <summary>
    /// Turns an icon into the OLE picture (IPictureDisp) that Outlook takes for a form region icon,
    /// through the conversion AxHost offers its subclasses.
    /// </summary>
    internal class PictureDispConverter : AxHost
    {
        private PictureDispConverter() : base(string.Empty)
        {
        }

        public static object ToIPictureDisp(Icon icon)
        {
            return GetIPictureDispFromPicture(icon.ToBitmap());
        }
    }
}
