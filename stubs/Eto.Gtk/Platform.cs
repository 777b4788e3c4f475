// Stand-in for Eto's GTK platform (assembly Eto.Gtk, type Eto.GtkSharp.Platform), which no
// registry here serves. It draws nothing: every handler keeps the values set on it (a stepper's
// within its range), raises the widget's On<Name>Changed as a person's change would, runs the
// application's posted work on the thread that calls Run, and hands each modal dialog, file dialog
// and message box to Answer.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;

namespace Eto.GtkSharp
{
    public class Platform : Eto.Platform
    {
        /// <summary>
        /// Whoever stands at the screen: called with each modal dialog after its Shown, each file
        /// dialog and each message box's text, it returns the button that was pressed. Null means
        /// nobody is there.
        /// </summary>
        public static Func<object, DialogResult>? Answer { get; set; }

        public override string ID => "Gtk";
        public override bool IsDesktop => true;
        public override bool IsGtk => true;

        public Platform()
        {
            foreach (var type in typeof(Eto.Platform).Assembly.GetTypes())
            {
                if (type.IsInterface && type.IsNestedPublic && type.Name == "IHandler")
                {
                    this.Add(type, () => DispatchProxy.Create(type, typeof(Handler)));
                }
            }
        }
    }

    /// <summary>
    /// One handler for every handler interface.
    /// </summary>
    public class Handler : DispatchProxy
    {
        static UiContext? context;
        readonly Dictionary<string, object?> values = new Dictionary<string, object?>();
        bool open;

        object? Widget => this.values.GetValueOrDefault("Widget");

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            args ??= Array.Empty<object?>();
            var name = method!.Name;
            if (name.StartsWith("get_") && args.Length == 0)
            {
                return this.Get(name.Substring(4), method.ReturnType);
            }
            if (name.StartsWith("set_") && args.Length == 1)
            {
                var key = name.Substring(4);
                if (key == "Value" && args[0] is double number && this.values.GetValueOrDefault("MaxValue") is double max)
                {
                    // A spin button keeps its value within its range, as a typed one is.
                    args[0] = Math.Clamp(number, this.values.GetValueOrDefault("MinValue") as double? ?? double.MinValue, max);
                }
                var old = this.Get(key, method.GetParameters()[0].ParameterType);
                this.values[key] = args[0];
                if (!Equals(old, args[0]))
                {
                    this.Raise($"On{key}Changed", EventArgs.Empty);
                }
                return null;
            }
            switch (name)
            {
                case "Initialize" when this.Widget is Application:
                    context = new UiContext();
                    SynchronizationContext.SetSynchronizationContext(context);
                    break;
                case "Run" when this.Widget is Application:
                    this.Raise("OnInitialized", EventArgs.Empty);
                    context!.Loop();
                    break;
                case "Quit":
                    context!.Stop();
                    break;
                case "Invoke" when args[0] is Action action:
                    context!.Send(_ => action(), null);
                    break;
                case "AsyncInvoke" when args[0] is Action action:
                    context!.Post(_ => action(), null);
                    break;
                case "Show" when this.Widget is Window:
                    this.open = true;
                    this.Raise("OnShown", EventArgs.Empty);
                    break;
                case "Close" when this.Widget is Window:
                    this.Close();
                    break;
                case "ShowModal":
                case "ShowModalAsync":
                    this.open = true;
                    this.Raise("OnShown", EventArgs.Empty);
                    // Unlike Eto on GTK, where a modal dialog blocks until someone closes it, this
                    // returns right after Answer does. Answer's returned value is ignored here, so
                    // the dialog's result is only what Answer sets on the widget itself.
                    Platform.Answer?.Invoke(this.Widget!);
                    this.Close();
                    return name == "ShowModal" ? null : Task.CompletedTask;
                case "ShowDialog" when this.Widget is CommonDialog:
                    // No file dialog is drawn. Without an Answer it gives Cancel straight away,
                    // where the real platform waits for a choice.
                    return Platform.Answer?.Invoke(this.Widget) ?? DialogResult.Cancel;
                case "ShowDialog":
                    // No message box is drawn either. Without an Answer it gives the result of its
                    // default button, where the real platform waits for a press. For example, a
                    // YesNo box with no default set gives Yes.
                    return Platform.Answer?.Invoke(this.values.GetValueOrDefault("Text") ?? "") ?? this.DefaultButton();
            }
            // Any other handler call does nothing and returns an empty or default value, where the
            // real GTK handler acts on a native widget.
            return Default(method.ReturnType, name);
        }

        void Close()
        {
            if (!this.open)
            {
                return;
            }
            var closing = new CancelEventArgs();
            this.Raise("OnClosing", closing);
            if (!closing.Cancel)
            {
                this.open = false;
                this.Raise("OnClosed", EventArgs.Empty);
            }
        }

        object? Get(string key, Type type)
        {
            if (this.values.TryGetValue(key, out var value))
            {
                return value;
            }
            if (key == "Filenames" && this.values.TryGetValue("FileName", out var file))
            {
                return new[] { (string)file! };
            }
            if (type == typeof(ButtonMenuItem))
            {
                // The menu bar's application and help menus are made by the platform.
                return this.values[key] = new ButtonMenuItem();
            }
            // A property that was never set gives a type default rather than reading a native
            // widget's state.
            return Default(type, key);
        }

        DialogResult DefaultButton() => this.values.GetValueOrDefault("DefaultButton") switch
        {
            MessageBoxDefaultButton.Cancel => DialogResult.Cancel,
            MessageBoxDefaultButton.No => DialogResult.No,
            _ => this.values.GetValueOrDefault("Buttons") switch
            {
                MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel => DialogResult.Yes,
                _ => DialogResult.Ok,
            },
        };

        static object? Default(Type type, string name)
        {
            if (name == "SelectedIndex")
            {
                return -1;
            }
            if (type == typeof(bool) && (name == "Enabled" || name == "Visible"))
            {
                return true;
            }
            if (type == typeof(Task))
            {
                return Task.CompletedTask;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = Default(type.GetGenericArguments()[0], name);
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new[] { result });
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            }
            if (type == typeof(IEnumerable))
            {
                return Array.Empty<object>();
            }
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// Calls the widget's own On... method, as a platform's callback does.
        /// </summary>
        void Raise(string method, EventArgs e)
        {
            var widget = this.Widget;
            var info = widget?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(e));
            info?.Invoke(widget, new object[] { e });
        }
    }

    /// <summary>
    /// The application's SynchronizationContext: posted work runs in order on the thread in Loop.
    /// </summary>
    class UiContext : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object?)> queue = new BlockingCollection<(SendOrPostCallback, object?)>();
        int thread = Environment.CurrentManagedThreadId;

        /// <summary>
        /// Work posted once Stop has ended the loop is dropped, as a main loop that has ended
        /// runs nothing more.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state)
        {
            try
            {
                this.queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
            }
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (Environment.CurrentManagedThreadId == this.thread)
            {
                d(state);
                return;
            }
            Exception? error = null;
            using var done = new ManualResetEventSlim();
            this.Post(_ =>
            {
                try
                {
                    d(state);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                done.Set();
            }, null);
            done.Wait();
            if (error != null)
            {
                throw new TargetInvocationException(error);
            }
        }

        public void Loop()
        {
            this.thread = Environment.CurrentManagedThreadId;
            SetSynchronizationContext(this);
            foreach (var (work, state) in this.queue.GetConsumingEnumerable())
            {
                try
                {
                    work(state);
                }
                catch (Exception ex)
                {
                    // An exception from posted work is only written to standard error, and the
                    // loop goes on with the next item.
                    Console.Error.WriteLine(ex);
                }
            }
        }

        public void Stop() => this.queue.CompleteAdding();
    }
}
