// Stand-in for DevExpress's XtraForm (a commercial library no registry here serves):
// a plain Form with just the Appearance members that UpdaterForm sets.
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public class XtraForm : Form
    {
        public AppearanceObject Appearance { get; }

        public XtraForm()
        {
            Appearance = new AppearanceObject(this);
        }
    }

    public class AppearanceObject
    {
        readonly Form owner;
        Color backColor;

        public AppearanceObject(Form owner)
        {
            this.owner = owner;
            Options = new AppearanceOptions(this);
        }

        public AppearanceOptions Options { get; }

        public Color BackColor
        {
            get { return backColor; }
            // Here BackColor reaches the form only while Options.UseBackColor is true; DevExpress
            // turns UseBackColor on by itself when BackColor is assigned.
            set { backColor = value; Apply(); }
        }

        internal void Apply()
        {
            if (Options.UseBackColor) owner.BackColor = backColor;
        }
    }

    public class AppearanceOptions
    {
        readonly AppearanceObject appearance;
        bool useBackColor;

        public AppearanceOptions(AppearanceObject appearance)
        {
            this.appearance = appearance;
        }

        public bool UseBackColor
        {
            get { return useBackColor; }
            set { useBackColor = value; appearance.Apply(); }
        }
    }
}
