/*
 * Holds one permission entry: a form name, a control name and an enabled flag.
 */
using System.Windows.Forms;

namespace QUALARA
{
    public class Power
    {
        public string FormName;
        public string Control;
        public bool Enable;
    }
}
