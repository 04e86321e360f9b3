#pragma warning disable 1591

namespace Jalnevo.Droid
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.0.93")]
	public partial class Resource
	{
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public partial class Drawable
		{
			
			// aapt resource value: 0x7f080000
			public const int map_marker_harden = 2131230720;
			
			// aapt resource value: 0x7f080001
			public const int map_marker_mobay = 2131230721;
			
			// aapt resource value: 0x7f080002
			public const int notify_panel_notification_icon_bg = 2131230722;
			
			// aapt resource value: 0x7f080003
			public const int segment_left_unselector = 2131230723;
			
			// aapt resource value: 0x7f080004
			public const int segment_right_unselector = 2131230724;
			
			static Drawable()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable()
			{
			}
		}
		
		public partial class Layout
		{
			
			// aapt resource value: 0x7f0c0000
			public const int Segment = 2131492864;
			
			// aapt resource value: 0x7f0c0001
			public const int SegmentedControl = 2131492865;
			
			static Layout()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout()
			{
			}
		}
	}
}
