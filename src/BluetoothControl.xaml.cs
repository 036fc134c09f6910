/*
 * Wraps a XAML user control that exposes the text of its Bluetooth label and restyles its ellipse,
 * filling it with the stroke brush or leaving it transparent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CharacterHub
{
	/// <summary>
	/// Interaction logic for BluetoothControl.xaml
	/// </summary>
	public partial class BluetoothControl : UserControl
	{
		public BluetoothControl()
		{
			this.InitializeComponent();
		}

		public string GetBluetoothName() { return textBlockBluetooth.Text; }

		public void SetEllipseShape(Brush brush, double thickness, bool hasFill) {
			ellipseBluetooth.Fill = hasFill ? brush : Brushes.Transparent;
			ellipseBluetooth.Stroke = brush;
			ellipseBluetooth.StrokeThickness = thickness;
		}
	}
}
