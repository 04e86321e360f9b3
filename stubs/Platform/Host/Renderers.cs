// Stand-in for the part of Xamarin.Forms' Android platform that gives each shown element its
// renderer (the Android platform of Xamarin.Forms is not available here). The host calls AttachAll
// for each page it shows; renderers come from the Forms registrar, one per element, and the host
// reaches the native views through them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace StandIns
{
    public static class Renderers
    {
        static readonly ConditionalWeakTable<Element, IVisualElementRenderer> s_renderers = new ConditionalWeakTable<Element, IVisualElementRenderer>();

        /// <summary>Set on an element once its renderer is attached, as the Android platform does
        /// (renderers watch for the "Renderer" property change).</summary>
        public static readonly BindableProperty RendererProperty =
            BindableProperty.CreateAttached("Renderer", typeof(IVisualElementRenderer), typeof(Renderers), null);

        /// <summary>Walks root and its logical children: every visual element is marked platform-enabled,
        /// and each one whose type has a registered renderer and has none yet gets one, created with ctx.</summary>
        public static void AttachAll(Element root, Context ctx)
        {
            if (root is VisualElement ve)
            {
                ve.IsPlatformEnabled = true;
                if (!s_renderers.TryGetValue(root, out _) && Registrar.Registered.GetHandlerTypeForObject(root) != null)
                {
                    var renderer = Registrar.Registered.GetHandlerForObject<IRegisterable>(root, ctx) as IVisualElementRenderer;
                    if (renderer != null)
                    {
                        s_renderers.Add(root, renderer);
                        renderer.SetElement(ve);
                        root.SetValue(RendererProperty, renderer);
                    }
                }
            }
            foreach (var child in new List<Element>(((IElementController)root).LogicalChildren))
                AttachAll(child, ctx);
        }

        /// <summary>The renderer attached to element, or null.</summary>
        public static IVisualElementRenderer Get(Element element)
        {
            return s_renderers.TryGetValue(element, out var renderer) ? renderer : null;
        }
    }
}
