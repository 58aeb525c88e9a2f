// Stand-in for Android.Resource (android.R): the framework resource ids the app names, with Android's values.
namespace Android
{
	public partial class Resource
	{
		public partial class Id
		{
			public const int Home = 16908332;
			public const int Text1 = 16908308;
			public const int Content = 16908290;
			public const int List = 16908298;
			public const int Empty = 16908292;
		}

		public partial class Layout
		{
			public const int SimpleListItem1 = 17367043;
			public const int SimpleSpinnerItem = 17367048;
			public const int SimpleSpinnerDropDownItem = 17367049;
			public const int SimpleDropDownItem1Line = 17367050;
			public const int SelectDialogItem = 17367057;
		}

		public partial class Style
		{
			public const int ThemeHolo = 16973931;
			public const int ThemeHoloLightDialog = 16973939;
			public const int ThemeHoloLightNoActionBar = 16974064;
		}

		public partial class Drawable
		{
			public const int IcLockLock = 17301551;
			public const int IcMenuAdd = 17301555;
			public const int IcMenuUpload = 17301589;
		}

		public partial class Color
		{
			public const int Transparent = 17170445;
		}
	}
}
