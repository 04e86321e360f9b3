// Stand-in for Xamarin.Forms.Platform.Android's ExportRendererAttribute (the Android platform of
// Xamarin.Forms is not available here); each platform defines it in namespace Xamarin.Forms.
using System;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}
