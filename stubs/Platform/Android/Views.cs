// Stand-in for Android's Android.Views (the Android host is not available here): plain view objects
// the renderers build, and LayoutInflater that reads the app's Resources/layout/*.xml files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        static int s_nextId = 1;

        /// <summary>
        /// Each new view gets the next number from 1 as its Id; Android gives a new view NO_ID (-1)
        /// until one is set.
        /// </summary>
        public View(Context context)
        {
            Context = context;
            Id = s_nextId++;
        }

        public Context Context { get; }
        public int Id { get; set; }
        public ViewGroup Parent { get; internal set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public Android.Graphics.Color BackgroundColor { get; private set; }
        public int BackgroundResource { get; private set; }

        public void SetBackgroundColor(Android.Graphics.Color color) => BackgroundColor = color;
        public void SetBackgroundResource(int resid) => BackgroundResource = resid;
    }

    public class ViewGroup : View
    {
        readonly List<View> m_children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => m_children.Count;

        /// <summary>
        /// No check for an existing parent here; Android throws IllegalStateException when the
        /// child already has one.
        /// </summary>
        public virtual void AddView(View child)
        {
            m_children.Add(child);
            child.Parent = this;
        }

        public View GetChildAt(int index) => index >= 0 && index < m_children.Count ? m_children[index] : null;

        public int IndexOfChild(View child) => m_children.IndexOf(child);

        public View FindViewById(int id)
        {
            if (Id == id)
                return this;
            foreach (var c in m_children)
            {
                var found = c is ViewGroup g ? g.FindViewById(id) : (c.Id == id ? c : null);
                if (found != null)
                    return found;
            }
            return null;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public class LayoutInflater
    {
        readonly Context m_context;

        LayoutInflater(Context context) { m_context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        /// <summary>Builds the view named by the root element of Resources/layout/&lt;name&gt;.xml, where
        /// name is the app's Resource.Layout constant with that id.</summary>
        public View Inflate(int resource, ViewGroup root)
        {
            string name = FindLayoutName(resource) ?? throw new ArgumentException("Resource ID #0x" + resource.ToString("x") + " is not a layout");
            var doc = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "layout", name + ".xml"));
            var view = Build(doc.Root);
            root?.AddView(view);
            return view;
        }

        /// <summary>
        /// XML attributes such as android:id are ignored here; Android applies them to the views it
        /// builds.
        /// </summary>
        View Build(XElement el)
        {
            string tag = el.Name.LocalName;
            View view;
            switch (tag.Substring(tag.LastIndexOf('.') + 1))
            {
                case "RadioGroup": view = new Android.Widget.RadioGroup(m_context); break;
                case "RadioButton": view = new Android.Widget.RadioButton(m_context); break;
                default: throw new InvalidOperationException("Binary XML file: error inflating class " + tag);
            }
            if (view is ViewGroup group)
                foreach (var child in el.Elements())
                    group.AddView(Build(child));
            return view;
        }

        static string FindLayoutName(int resource)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    if (t == null || t.Name != "Layout" || t.DeclaringType?.Name != "Resource")
                        continue;
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                        if (f.IsLiteral && f.FieldType == typeof(int) && (int)f.GetRawConstantValue() == resource)
                            return f.Name;
                }
            }
            return null;
        }
    }
}
