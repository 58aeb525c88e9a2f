/*
 * A portrait-only preference screen titled Web that also drives the global client's connection
 * while it is shown. A NetworkStateReceiver created in OnCreate is registered for connectivity
 * broadcasts in OnStart and after a return from background. It is unregistered in OnStop and
 * OnDestroy and disposed in OnDestroy. Handlers on the client's EventManager are always removed
 * before being added. They run on the UI thread: they reconnect when the network returns, close
 * progress dialogs, send the login once gateway info arrives, and on a failed login restart the
 * app at SStartActivity.
 */
using System;

using Android.App;
using Android.Content;
using Android.Support.V4.App;
using Android.Content.PM;
using Newtonsoft.Json.Linq;
using Android.Runtime;
using Android.Views;
using FenbeTra;
using Android.OS;
using Android.Widget;
using Android.Views.InputMethods;
using Android.Provider;
using Settings = Android.Provider.Settings;
using Newict.Xamarin.Android.v17.Widget;
using Android.Support.V4.View;
using Android.Preferences;
using Android.Net;

namespace BraleFen
{
	/// <summary>
	/// Orientation is listed in ConfigurationChanges, so a rotation does not recreate the activity;
	/// the screen is also locked to portrait.
	/// </summary>
	[Activity (ConfigurationChanges=ConfigChanges.Orientation, ScreenOrientation=ScreenOrientation.Portrait)]			
	public class SWebPreferenceActivity : SPreferenceActivity, INetworkEvents
	{
		//	••••••••••••• NETWORK •••••••••••••
		NetworkStateReceiver networkStateReceiver = null;	
		
		//	••••••••••••••••••••••••••••••••••••••
		//										LIFE CYCLE
		//	••••••••••••••••••••••••••••••••••••••

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			try
			{
				Title = "Web";

				//Enable back button
				ActionBar.SetDisplayHomeAsUpEnabled(true);
				ActionBar.SetHomeButtonEnabled(true);
				
				AddPreferencesFromResource(Resource.Xml.PrefencesWeb_Preferences);


				//	REGISTER NETWORK RECEIVER
				if (networkStateReceiver == null) { // create new object to listen to network changes
					// The receiver is built with the application context rather than the activity.
					networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
				} else {
					NetworkStateReceiver.Initialize(this);
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
			}
		}
			
		protected override void OnStart()
		{
			base.OnStart();
			
			try
			{
				// Both calls remove the old registration first, so running them on every start
				// never leaves a duplicate receiver or duplicate handlers.
				ReRegisterReceiver();
				ReRegisterEvents();
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
			}
		}

		protected override void OnStop ()
		{
			base.OnStop();

			try
			{
				// Handlers are detached while the activity is stopped. The empty catch absorbs the
				// exception UnregisterReceiver throws when the receiver is not registered.
				RemoveNetworkEvents();
				
				//	UNREGISTER NETWORK RECEIVER 
				try{
					UnregisterReceiver(networkStateReceiver);
					Console.WriteLine ("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				} catch { }
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
			}
		}



		protected override void OnDestroy ()
		{
			//	FINALLY QUIT APP
			try
			{
				// Repeats the OnStop cleanup. Each step tolerates having already run: removing a
				// detached handler does nothing, and the unregister error is swallowed.
				RemoveNetworkEvents();
				
				//	UNREGISTER NETWORK RECEIVER 
				try{
					UnregisterReceiver(networkStateReceiver);
					Console.WriteLine ("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				} catch { }
			
				if(networkStateReceiver != null){
					networkStateReceiver.Dispose();
					networkStateReceiver = null;
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
			}
			finally
			{
				// base.OnDestroy is in finally, after cleanup, so it is called even when cleanup
				// fails.
				base.OnDestroy ();
			}
		}
		

		//override when the app is going to background
		protected override void OnApplicationBackgrounded(bool wasInBackground){

			base.OnApplicationBackgrounded (wasInBackground);

			// Only a return from background resets the handlers and the receiver; otherwise only
			// the base behaviour runs.
			if(wasInBackground){

				//re-register events
				RemoveNetworkEvents();
				AddNetworkEvents();

				//re-register the receiver
				ReRegisterReceiver();
			}
		}
		//	••••••••••••••••••••••••••••••••••••••
		//									OTHER FUNCTIONS
		//	••••••••••••••••••••••••••••••••••••••
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			try
			{
				switch (item.ItemId){
					// The action-bar home/up button closes this screen.
					case Android.Resource.Id.Home:
					    Finish();
						return true;
					default:
						return base.OnOptionsItemSelected (item);
				}
			}
			catch (Exception ex)
			{
				FailSafeHandler.OpenFailSafeDialog(this,ex);
				// Reports the item as not handled after the fail-safe dialog has been shown.
				return false;
			}
		}
		//	REGISTER/RE-REGISTER RECEIVER
		public void ReRegisterReceiver(){
			
			try
			{	
				//UNREGISTER NETWORK RECEIVER 
				try{
					// The registration sits in finally, so it runs whether or not the unregister
					// step got through.
					UnregisterReceiver(networkStateReceiver);
					Console.WriteLine ("████ {0}:Unregistering Receiver", this.Class.SimpleName);
				} catch { }
			} 
			finally
			{
				Console.WriteLine ("◘◘◘◘ {0}:Registering Receiver", this.Class.SimpleName);
				RegisterReceiver(networkStateReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
			}
		}
		//	REGISTER NETWORK EVENTS
		public void ReRegisterEvents(){
			// Remove-then-add leaves exactly one subscription per event, however often this is
			// called.
			RemoveNetworkEvents();
			AddNetworkEvents();
		}
		public void RemoveNetworkEvents(){
			CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
			CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
			CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= ClientOnConnectionSuccess;
			CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= ClientOnConnectionFailed;
			CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -= ClientOnRetrievedServerInfo;
			CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= ClientOnRetrievedGatewayInfo;
			CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= ClientOnLoginSuccessful;
			CalvonexGlobalComponents.Client.EventManager.LoginFailed -= ClientOnLoginFailed;
		}
		public void AddNetworkEvents(){
			CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
			CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
			CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += ClientOnConnectionSuccess;
			CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += ClientOnConnectionFailed;
			CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo += ClientOnRetrievedServerInfo;
			CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += ClientOnRetrievedGatewayInfo;	
			CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += ClientOnLoginSuccessful;		
			CalvonexGlobalComponents.Client.EventManager.LoginFailed += ClientOnLoginFailed;
		}
		
		//	••••••••••••••••••••••••••••••••••••••
		//									EVENTS
		//	••••••••••••••••••••••••••••••••••••••
		private void ClientOnNetworkAvailable (object sender, NetworkStatusHandlerArgs args)
		{			
			// Work is posted to the UI thread because it drives the client and the dialogs. If the
			// active network is Mobile while the connection type is WiFi, or the reverse, the
			// session is stopped and restarted with IsReconnecting set.
			RunOnUiThread (() => {

				Console.WriteLine("••••• SHomeActivity::ClientOnNetworkAvailable() •••••");

				//is it wifi & server?
				if((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Mobile && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.WiFi)
				   || (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WiFi && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Mobile)){
					//reconnect
					CalvonexGlobalComponents.Client.StopConnect();	
					CalvonexGlobalComponents.Client.IsReconnecting = true;
					CalvonexGlobalComponents.Client.StartConnect();	
				} else {
					
					if(CalvonexGlobalComponents.Client.IsConnected()){
						// A connected client that is already logged in is left alone; a connected
						// client that is not logged in is restarted.
						if(CalvonexGlobalComponents.Client.LoginStatus == ELoginState.LoggedIn) return;
						//reconnect
						CalvonexGlobalComponents.Client.StopConnect();	
						CalvonexGlobalComponents.Client.IsReconnecting = true;
						CalvonexGlobalComponents.Client.StartConnect();	
					} else {
						// With no connection, a restart is tried only when the client reports an
						// active network other than Undefined.
						if(CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.Undefined){
							CalvonexGlobalComponents.Client.StopConnect();	
							CalvonexGlobalComponents.Client.IsReconnecting = true;
							CalvonexGlobalComponents.Client.StartConnect();
						}
					}
				}
		                   }		   
			);
		}
		
		private void ClientOnNetworkUnavailable (object sender, NetworkStatusHandlerArgs args)
		{			
			// Losing the network closes all three progress dialogs and stops the session.
			RunOnUiThread (() => {						
				
				//cancel dialogs
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();
				
				//client will quit the session
				CalvonexGlobalComponents.Client.StopConnect();
		                   }		   
			);
		}
			
		private void ClientOnConnectionSuccess (object sender, ConnectionSuccessHandlerArgs args)
		{			
			// Nothing happens on connect; the dialogs stay open until login succeeds or fails.
			RunOnUiThread (() => {						
		                   }		   
			);
		}

		private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
		{			
			RunOnUiThread (() => {	
				
				//cancel dialogs
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelConnectDialog();
				SDialogHandler.CancelLoadingDialog();
			});
		}
		
		private void ClientOnRetrievedServerInfo (object sender, EventArgs args)
		{			
			RunOnUiThread (() => {

				// Each retrieval step adds a dot to the connect dialog title. After both server
				// info and gateway info, the title has grown by two dots.
				CalvonexGlobalComponents.Client.ConnectDialogText += ".";
				SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
			});
		}
		
		private void ClientOnRetrievedGatewayInfo (object sender, EventArgs args)
		{			
			RunOnUiThread (() => {	
				
				CalvonexGlobalComponents.Client.ConnectDialogText += ".";
				SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
				
				string userName = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
				string password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;
				// The login command uses the gateway's seed plus the current profile's user name
				// and password, so it can only be sent after gateway info has arrived.
				CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, userName, password), false, 15000, 0);
			});	
		}

		private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
		{			
			RunOnUiThread (() => {											
				//cancel dialogs
				SDialogHandler.CancelConnectDialog();
				// All three progress dialogs are closed once login succeeds.
				SDialogHandler.CancelLoadingCommandProgressDialog();
				SDialogHandler.CancelLoadingDialog();
			});
		}
		
		private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
		{			
			RunOnUiThread (() => {											
				//cancel dialogs
				SDialogHandler.CancelConnectDialog();
				
				// The error dialog is shown under the Holo light dialog theme.
				ContextThemeWrapper context = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);/// my_context = this <-- context from the Activity
				var builder = new AlertDialog.Builder(context);
				builder.SetTitle("ERROR");
				builder.SetMessage(args.Message);
				builder.SetPositiveButton("OK", (o, eventArgs) => 
				                          {    
					if(CalvonexGlobalComponents.Client.IsConnected()) CalvonexGlobalComponents.Client.StopConnect();
					// Closes this activity and those below it in the task before starting
					// SStartActivity, so the user starts over from there.
					FinishAffinity();
					StartActivity (new Intent (this, typeof(SStartActivity))); 
				});
				// Without cancel, the OK button is the only way out of the dialog.
				builder.SetCancelable(false);
				builder.Show();
			});
		}
		
	}
}
