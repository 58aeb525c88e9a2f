using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;

namespace BraleFen
{
	/// <summary>
	/// A section that groups the buttons of one smart switch.
	/// </summary>
	public class SSwitchDataSection : AdvancedMenuSection
	{
		/// <summary>
		/// The section id is gateway*1000, the same base as the button ids on that gateway, e.g.
		/// gateway 2 gives 2000.
		/// </summary>
		public static SSwitchDataSection Create(CalvonexSmartSwitch smartSwitch, int gatewayPosition)
		{
			var idx = new SSwitchDataSection
			{
				Label = string.Format("{0}", smartSwitch.UserSerialNo),
				Id = gatewayPosition * 1000
			};

			return idx;
		}
	}
}
