/*
 * Provides a settings-screen dialog for editing four light timers: two ambient timers and two
 * normal timers. When the dialog view is bound, it copies CurrentLightSettings into a new
 * NewLightSettings working copy. It then finds each timer's row views, fills in their sublabels,
 * and wires each row to open SSensorTimerSettingDialog with that timer's values, an index and this
 * preference. When the dialog closes with OK, the working copy is converted to a Java object and
 * offered to CallChangeListener. If the listener accepts it, it becomes CurrentLightSettings and
 * the summary is rebuilt; otherwise the Java object is disposed.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Fragment = Android.Support.V4.App.Fragment;
using Java.Lang;
using String = System.String;
using FenbeTra;
using Android.Support.V4.Widget;
using Android.Support.V4.App;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Runtime;
using Xamarin;
using Newict.Xamarin.Android.v17.JavaObject;

namespace BraleFen
{
	public class SSensorTimerDialogPreference : Android.Preferences.DialogPreference
	{
		/// <summary>
		/// The committed settings. They must be assigned before the dialog is bound, because
		/// OnBindDialogView reads every field of this object to build the working copy.
		/// </summary>
		public CalvonexSensorLightSettings CurrentLightSettings{ get; set;}
		/// <summary>
		/// The working copy that the timer rows and the settings dialogs edit. It is replaced with
		/// a fresh field-by-field copy each time the dialog view is bound.
		/// </summary>
		public CalvonexSensorLightSettings NewLightSettings{ get; set;}

		// Namespaces
		private const string Androidns="http://schemas.android.com/apk/res/android";
		private const string Applicationns="http://vendor.example";

		// Instance variables
		public RelativeLayout AmbientTimer1View { get; private set;}
		/// <summary>
		/// These view properties, like the other timer row views, stay null until OnBindDialogView
		/// finds them in the inflated dialog layout.
		/// </summary>
		public ImageView AmbientTimer1Icon { get; private set;}
		public TextView AmbientTimer1Label { get; private set;}
		public TextView AmbientTimer1Sublabel { get; private set;}

		public RelativeLayout AmbientTimer2View { get; private set;}
		public ImageView AmbientTimer2Icon { get; private set;}
		public TextView AmbientTimer2Label { get; private set;}
		public TextView AmbientTimer2Sublabel { get; private set;}

		public RelativeLayout NormalTimer1View { get; private set;}
		public ImageView NormalTimer1Icon { get; private set;}
		public TextView NormalTimer1Label { get; private set;}
		public TextView NormalTimer1Sublabel { get; private set;}

		public RelativeLayout NormalTimer2View { get; private set;}
		public ImageView NormalTimer2Icon { get; private set;}
		public TextView NormalTimer2Label { get; private set;}
		public TextView NormalTimer2Sublabel { get; private set;}

		string Tag {
			get { return this.Class.Name; }
		}

		// Constructors
		protected SSensorTimerDialogPreference(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		/// <summary>
		/// Chains with null attributes, which reach InitPreference unchanged; SetValuesFromXml has
		/// an empty body, so the null is never read.
		/// </summary>
		public SSensorTimerDialogPreference(Context context)
			: this(context,null)
		{
		}

		public SSensorTimerDialogPreference(Context context, IAttributeSet attrs)
			: base(context, attrs)
		{
			// Init this Preference dialog box

			InitPreference(context,attrs);
		}

		public  SSensorTimerDialogPreference(Context context, IAttributeSet attrs, int defStyle)
			: base(context, attrs, defStyle)
		{
			// Init this Preference dialog box

			InitPreference(context, attrs);
		}

		/// <summary>
		/// Every constructor path except the JNI one ends here. It sets the dialog layout, fixed
		/// English button captions and no dialog icon.
		/// </summary>
		private void InitPreference(Context context, IAttributeSet attrs)
		{
			SetValuesFromXml(attrs);

			// This layout has to contain every Resource.Id that OnBindDialogView looks up, or the
			// sublabel assignments there fail.
			DialogLayoutResource = Resource.Layout.dialog_sensor_light_timer;

			// Set button texts
			PositiveButtonText = "OK";
			NegativeButtonText = "Cancel";
			DialogIcon = null;
		}

		private void SetValuesFromXml(IAttributeSet attrs)
		{
		}

		/// <summary>
		/// Returns the named attribute's raw value from the given namespace, or DefaultValue when
		/// the attribute is absent. For example, a missing attribute with default "5" yields "5".
		/// </summary>
		private string GetAttributeStringValue(IAttributeSet attrs, string Namespace, string Name, string DefaultValue)
		{
			string mStringValue = attrs.GetAttributeValue(Namespace, Name);
			if (mStringValue == null)
			{
				// Set to string value as default
				mStringValue = DefaultValue;
			}
			return mStringValue;
		}

		protected override void OnBindView(View view)
		{
			base.OnBindView(view);

		}

		/// <summary>
		/// Runs each time the dialog opens, so edits made in an earlier dialog that closed without
		/// OK are discarded when the working copy is rebuilt from CurrentLightSettings.
		/// </summary>
		protected override void OnBindDialogView(View view)
		{
			base.OnBindDialogView(view);

			// Initialise working settings to be the same as the current settings
			NewLightSettings = new CalvonexSensorLightSettings {
				AmbientTimer1Enable = CurrentLightSettings.AmbientTimer1Enable,
				AmbientTimer1Start = CurrentLightSettings.AmbientTimer1Start,
				AmbientTimer1Stop = CurrentLightSettings.AmbientTimer1Stop,
				AmbientTimer2Enable = CurrentLightSettings.AmbientTimer2Enable,
				AmbientTimer2Start = CurrentLightSettings.AmbientTimer2Start,
				AmbientTimer2Stop = CurrentLightSettings.AmbientTimer2Stop,
				Timer1Enable = CurrentLightSettings.Timer1Enable,
				Timer1Start = CurrentLightSettings.Timer1Start,
				Timer1Stop = CurrentLightSettings.Timer1Stop,
				Timer2Enable = CurrentLightSettings.Timer2Enable,
				Timer2Start = CurrentLightSettings.Timer2Start,
				Timer2Stop = CurrentLightSettings.Timer2Stop,
				AmbientLightThreshold = CurrentLightSettings.AmbientLightThreshold,
				BrightAmbientLightThreshold = CurrentLightSettings.BrightAmbientLightThreshold,
				DarkAmbientLightThreshold = CurrentLightSettings.DarkAmbientLightThreshold,
				SamplingInterval = CurrentLightSettings.SamplingInterval,
				TimerMode = CurrentLightSettings.TimerMode
			};

			// With a null view, the working copy is still rebuilt, but no rows are found, labelled
			// or wired.
			if (view != null)
			{
				AmbientTimer1View = view.FindViewById<RelativeLayout> (Resource.Id.sSensorAmbientTimer1);
				AmbientTimer1Icon = view.FindViewById<ImageView> (Resource.Id.dSensorAmbientTimer1Icon);
				AmbientTimer1Label = view.FindViewById<TextView> (Resource.Id.dSensorAmbientTimer1Label);
				AmbientTimer1Sublabel = view.FindViewById<TextView> (Resource.Id.dSensorAmbientTimer1Sublabel);
				// Each sublabel is drawn from the working copy, not the committed settings, though
				// at this point the two hold the same values.
				AmbientTimer1Sublabel.Text = InitTimerSublabel(NewLightSettings.AmbientTimer1Enable,NewLightSettings.AmbientTimer1Start,NewLightSettings.AmbientTimer1Stop);

				AmbientTimer2View = view.FindViewById<RelativeLayout> (Resource.Id.sSensorAmbientTimer2);
				AmbientTimer2Icon = view.FindViewById<ImageView> (Resource.Id.dSensorAmbientTimer2Icon);
				AmbientTimer2Label = view.FindViewById<TextView> (Resource.Id.dSensorAmbientTimer2Label);
				AmbientTimer2Sublabel = view.FindViewById<TextView> (Resource.Id.dSensorAmbientTimer2Sublabel);
				AmbientTimer2Sublabel.Text = InitTimerSublabel(NewLightSettings.AmbientTimer2Enable,NewLightSettings.AmbientTimer2Start,NewLightSettings.AmbientTimer2Stop);

				NormalTimer1View = view.FindViewById<RelativeLayout> (Resource.Id.sSensorTimer1);
				NormalTimer1Icon = view.FindViewById<ImageView> (Resource.Id.dSensorTimer1Icon);
				NormalTimer1Label = view.FindViewById<TextView> (Resource.Id.dSensorTimer1Label);
				NormalTimer1Sublabel = view.FindViewById<TextView> (Resource.Id.dSensorTimer1Sublabel);
				NormalTimer1Sublabel.Text = InitTimerSublabel(NewLightSettings.Timer1Enable,NewLightSettings.Timer1Start,NewLightSettings.Timer1Stop);

				NormalTimer2View = view.FindViewById<RelativeLayout> (Resource.Id.sSensorTimer2);
				NormalTimer2Icon = view.FindViewById<ImageView> (Resource.Id.dSensorTimer2Icon);
				NormalTimer2Label = view.FindViewById<TextView> (Resource.Id.dSensorTimer2Label);
				NormalTimer2Sublabel = view.FindViewById<TextView> (Resource.Id.dSensorTimer2Sublabel);
				NormalTimer2Sublabel.Text = InitTimerSublabel(NewLightSettings.Timer2Enable,NewLightSettings.Timer2Start,NewLightSettings.Timer2Stop);

				// Removing before adding keeps a row to a single handler if the same view is bound
				// again. Removing a handler that was never attached does nothing.
				AmbientTimer1View.Click -= AmbientTimer1ViewOnClick;
				AmbientTimer1View.Click += AmbientTimer1ViewOnClick;

				AmbientTimer2View.Click -= AmbientTimer2ViewOnClick;
				AmbientTimer2View.Click += AmbientTimer2ViewOnClick;

				NormalTimer1View.Click -= NormalTimer1ViewOnClick;
				NormalTimer1View.Click += NormalTimer1ViewOnClick;

				NormalTimer2View.Click -= NormalTimer2ViewOnClick;
				NormalTimer2View.Click += NormalTimer2ViewOnClick;
			}
		}

		/// <summary>
		/// Produces "Disabled" when the timer is off or when either time is missing. Otherwise it
		/// joins the two times with the culture's short time pattern "t". For example, an enabled
		/// timer from 18:00 to 06:30 under en-US gives "6:00 PM - 6:30 AM".
		/// </summary>
		public string InitTimerSublabel(bool enable, DateTime? startTime, DateTime? stopTime)
		{
			if (!enable) {
				return "Disabled";
			} else {
				if (startTime.HasValue && stopTime.HasValue) {
					return String.Format ("{0} - {1}", startTime.Value.ToString("t"), stopTime.Value.ToString("t"));
				} else {
					return "Disabled";
				}
			}
		}

		/// <summary>
		/// Each of the four handlers passes its own timer's fields and a fixed index: 0 for ambient
		/// 1, 1 for ambient 2, 2 for normal 1 and 3 for normal 2. This handler passes this
		/// preference as the last argument.
		/// </summary>
		private void NormalTimer2ViewOnClick(object sender, EventArgs eventArgs)
		{
			SSensorTimerSettingDialog mDialog = new SSensorTimerSettingDialog (NewLightSettings.Timer2Enable, NewLightSettings.Timer2Start, NewLightSettings.Timer2Stop, 3, this);
			// The cast requires the preference's Context to be an Activity; any other Context
			// throws InvalidCastException. The dialog is shown with an empty tag.
			mDialog.Show(((Activity) Context).FragmentManager,""); 
		}

		private void NormalTimer1ViewOnClick(object sender, EventArgs eventArgs)
		{
			SSensorTimerSettingDialog mDialog = new SSensorTimerSettingDialog (NewLightSettings.Timer1Enable, NewLightSettings.Timer1Start, NewLightSettings.Timer1Stop, 2, this);
			mDialog.Show(((Activity) Context).FragmentManager,""); 
		}

		private void AmbientTimer2ViewOnClick(object sender, EventArgs eventArgs)
		{
			SSensorTimerSettingDialog mDialog = new SSensorTimerSettingDialog (NewLightSettings.AmbientTimer2Enable, NewLightSettings.AmbientTimer2Start, NewLightSettings.AmbientTimer2Stop, 1, this);
			mDialog.Show(((Activity) Context).FragmentManager,""); 
		}

		private void AmbientTimer1ViewOnClick(object sender, EventArgs eventArgs)
		{
			SSensorTimerSettingDialog mDialog = new SSensorTimerSettingDialog (NewLightSettings.AmbientTimer1Enable, NewLightSettings.AmbientTimer1Start, NewLightSettings.AmbientTimer1Stop, 0, this);
			mDialog.Show(((Activity) Context).FragmentManager,""); 
		}

		/// <summary>
		/// A negative result returns straight after the base call, leaving CurrentLightSettings and
		/// Summary untouched and the working copy discarded at the next bind.
		/// </summary>
		protected override void OnDialogClosed(bool positiveResult)
		{
			base.OnDialogClosed (positiveResult);

			// When the user selects "OK", persist the new value
			if (!positiveResult)
				return;

			// Extract selected value here

			var value = NewLightSettings.ToJavaObject();
			// CallChangeListener returns true when no change listener is set, or when the listener
			// accepts the value.
			if (CallChangeListener(value))
			{
				// After this assignment, both properties refer to the same object until
				// OnBindDialogView creates a new working copy. The summary lists all four timers,
				// for example "Ambient 1:Enabled. 6:00 PM to 6:30 AM | Ambient 2:Disabled | Normal
				// 1:Disabled | Normal 2:Disabled".
				CurrentLightSettings = NewLightSettings;
				// An enabled timer shows its start and stop times here only when both are set.
				// Like the sublabel, it falls back to "Disabled" when either time is missing.
				Summary = String.Format (
					"Ambient 1:{0} | Ambient 2:{1} | Normal 1:{2} | Normal 2:{3}",
					CurrentLightSettings.AmbientTimer1Enable && CurrentLightSettings.AmbientTimer1Start.HasValue && CurrentLightSettings.AmbientTimer1Stop.HasValue ? String.Format("Enabled. {0} to {1}",CurrentLightSettings.AmbientTimer1Start.Value.ToString("t"),CurrentLightSettings.AmbientTimer1Stop.Value.ToString("t")) : "Disabled"
					,CurrentLightSettings.AmbientTimer2Enable && CurrentLightSettings.AmbientTimer2Start.HasValue && CurrentLightSettings.AmbientTimer2Stop.HasValue ? String.Format("Enabled. {0} to {1}",CurrentLightSettings.AmbientTimer2Start.Value.ToString("t"),CurrentLightSettings.AmbientTimer2Stop.Value.ToString("t")) : "Disabled"
					,CurrentLightSettings.Timer1Enable && CurrentLightSettings.Timer1Start.HasValue && CurrentLightSettings.Timer1Stop.HasValue ? String.Format("Enabled. {0} to {1}",CurrentLightSettings.Timer1Start.Value.ToString("t"),CurrentLightSettings.Timer1Stop.Value.ToString("t")) : "Disabled"
					,CurrentLightSettings.Timer2Enable && CurrentLightSettings.Timer2Start.HasValue && CurrentLightSettings.Timer2Stop.HasValue ? String.Format("Enabled. {0} to {1}",CurrentLightSettings.Timer2Start.Value.ToString("t"),CurrentLightSettings.Timer2Stop.Value.ToString("t")) : "Disabled"
				);
			}
			else
			{
				// If anything went terribly wrong, do not save the values to disk
				value.Dispose();
			}
		}
	}
}
