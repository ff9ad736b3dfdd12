/*
 * Lets callers show or hide the tray entry and swap its icon.
 */
using System.Drawing;

namespace CoreData.Desktop.Forms
{
	public interface ITray
	{
		bool Visible { get; set; }
		Icon Icon { get; set; }
	}
}
