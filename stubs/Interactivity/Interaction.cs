// Stand-in for the Blend interactivity libraries (System.Windows.Interactivity and
// Microsoft.Expression.Interactions), which are not served here: Interaction.Triggers, EventTrigger
// and LaunchUriOrFileAction, as WeiboPopup's XAML uses them.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactivity", "Interactivity")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactions", "Interactivity")]

namespace Interactivity
{
    public static class Interaction
    {
        private static readonly DependencyProperty TriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(TriggerCollection), typeof(Interaction));

        public static TriggerCollection GetTriggers(DependencyObject element)
        {
            var triggers = (TriggerCollection)element.GetValue(TriggersProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection(element);
                element.SetValue(TriggersProperty, triggers);
            }
            return triggers;
        }
    }

    public class TriggerCollection : Collection<EventTrigger>
    {
        private readonly DependencyObject _element;

        internal TriggerCollection(DependencyObject element)
        {
            _element = element;
        }

        /// <summary>
        /// Removing a trigger leaves its handler attached in this stub, whereas Blend's collection
        /// detaches it on removal.
        /// </summary>
        protected override void InsertItem(int index, EventTrigger trigger)
        {
            base.InsertItem(index, trigger);
            trigger.Attach(_element);
        }
    }

    /// <summary>
    /// 监听所附元素上名为 EventName 的事件，事件发生时执行 Actions；元素没有该事件时什么也不做
    /// </summary>
    [ContentProperty("Actions")]
    public class EventTrigger : DependencyObject
    {
        public string EventName { get; set; }

        public Collection<TriggerAction> Actions { get; } = new Collection<TriggerAction>();

        internal void Attach(DependencyObject element)
        {
            // The event is looked up only once, at insertion, and a null EventName attaches
            // nothing here, whereas Blend's EventTrigger defaults EventName to Loaded.
            var eventInfo = EventName == null ? null : element.GetType().GetEvent(EventName);
            if (eventInfo == null) return;
            var onEvent = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance);
            eventInfo.AddEventHandler(element, Delegate.CreateDelegate(eventInfo.EventHandlerType, this, onEvent));
        }

        private void OnEvent(object sender, EventArgs args)
        {
            foreach (var action in Actions) action.Invoke();
        }
    }

    public abstract class TriggerAction : DependencyObject
    {
        protected internal abstract void Invoke();
    }

    /// <summary>
    /// 用外壳打开 Path(网址或文件)；Path 为空时什么也不做
    /// </summary>
    public class LaunchUriOrFileAction : TriggerAction
    {
        public string Path { get; set; }

        protected internal override void Invoke()
        {
            if (!string.IsNullOrEmpty(Path)) Process.Start(Path);
        }
    }
}
