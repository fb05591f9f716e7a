using System.Windows.Forms;

namespace QuadeLia.InsepectClient.Control
{
    /// <summary>
    /// The program's plain button; SysVar.Permission reads its AccessibleName.
    /// </summary>
    public class ButtonX : Button
    {
    }
}
