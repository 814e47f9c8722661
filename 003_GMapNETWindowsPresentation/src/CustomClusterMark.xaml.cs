/*
 * Builds the visual for a cluster marker. The label shows the given marker's Count. The marker's
 * current Shape is kept in OldShape only when that shape is not already a cluster visual, so a
 * cluster visual is never recorded as OldShape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using System.Windows.Media.Animation;

namespace GMap.NET.WindowsPresentation
{
    public partial class CustomClusterMark : UserControl
    {
        public CustomClusterMark(GMapMarker gmark)
        {
            InitializeComponent();
            numTb.Text = gmark.Count.ToString();
            if (OldShape == null && !(gmark.Shape is CustomClusterMark))
            {
                OldShape = gmark.Shape;
            }
        }

        private UIElement oldShape;
        public UIElement OldShape
        {
            get
            {
                return oldShape;
            }
            set
            {
                oldShape = value;
            }
        }

        /// <summary>
        /// Changes only the label text; the marker's Count is left as it is.
        /// </summary>
        public void SetText(int Count)
        {
            numTb.Text = Count.ToString();
        }
    }
}
