using System.Collections.Generic;
using Android.App;
using Android.Views;
using Android.Widget;
using FenbeTra;

namespace BraleFen
{
	/// <summary>
	/// Adapter for the gateways found by broadcasting; each row shows the gateway's name, serial
	/// number and address.
	/// </summary>
	public class SBroadcastListAdapter : BaseAdapter
	{
		readonly Activity context;
		List<CalvonexBroadcastClient> clients;

		public SBroadcastListAdapter(Activity context, List<CalvonexBroadcastClient> clients)
		{
			this.context = context;
			this.clients = clients;
		}

		/// <summary>
		/// Takes the given list itself (often the global list it already holds); callers refresh
		/// the view themselves.
		/// </summary>
		public void UpdateList(List<CalvonexBroadcastClient> newClients)
		{
			clients = newClients;
		}

		public override int Count
		{
			get { return clients == null ? 0 : clients.Count; }
		}

		public override Java.Lang.Object GetItem(int position)
		{
			return null;
		}

		public override long GetItemId(int position)
		{
			return position;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			if (convertView == null)
			{
				convertView = context.LayoutInflater.Inflate(Resource.Layout.BroadcastListItem, parent, false);
			}
			var client = clients[position];
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			using (var sublabelView = convertView.FindViewById<TextView>(Resource.Id.SublabelView))
			using (var sublabel2View = convertView.FindViewById<TextView>(Resource.Id.SublabelView2))
			{
				labelView.Text = client.Name;
				sublabelView.Text = client.UserSerialNo;
				sublabel2View.Text = string.Format("{0}:{1}", client.GatewayAddress, client.Port);
			}
			return convertView;
		}
	}
}
