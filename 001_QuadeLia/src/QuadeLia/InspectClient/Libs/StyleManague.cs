/*
 * Holds the style resource path and back color, and raises OnStyleChange whenever either is set to
 * a different value; setting an equal value raises nothing.
 */
using System;

namespace QuadeLia.InspectClient.Libs
{
    public class StyleManague
    {
        string _resPath = System.AppDomain.CurrentDomain.BaseDirectory + "style\\default";
        System.Drawing.Color _backColor = System.Drawing.Color.White;
        /// <summary>
        /// The constructor goes through the BackColor setter, but no handler can be attached yet,
        /// so no event fires.
        /// </summary>
        public StyleManague() { BackColor = System.Drawing.Color.FromArgb(22, 155, 213);
        }
        public event StyleChange OnStyleChange;
        public string ResPath
        {
            get { return _resPath; }
            set { if (_resPath != value) { _resPath = value;OnStyleChange?.Invoke(this); } }
        }
        public System.Drawing.Color BackColor
        {
            get { return _backColor; }
            set {
                if (_backColor != value)
                {
                    _backColor = value;
                    OnStyleChange?.Invoke(this);
                }
            }
        }
    }
}
