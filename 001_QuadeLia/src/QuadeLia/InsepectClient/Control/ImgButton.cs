using System.Windows.Forms;

namespace QuadeLia.InsepectClient.Control
{
    /// <summary>
    /// The program's image button; SysVar.Permission reads its AccessibleName.
    /// </summary>
    public class ImgButton : Button
    {
    }
}
