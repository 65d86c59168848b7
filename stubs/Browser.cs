// Stand-in for the browser page and the plug-in runtime (System.Windows.Browser, System.Windows),
// which no package serves. The host's part sets the page up; the plug-in reaches it as it would the
// browser's, and the dispatcher queue plays the plug-in's UI thread.
using System;
using System.Collections.Generic;

namespace System.Windows.Browser
{
    /// <summary>
    /// The page that hosts the plug-in.
    /// </summary>
    public static class HtmlPage
    {
        /// <summary>
        /// Set by the host's part before the plug-in first reads it.
        /// </summary>
        public static HtmlDocument Document { get; set; }

        public static HtmlWindow Window { get; } = new HtmlWindow();

        /// <summary>
        /// The objects the plug-in registered, by key, as the page's script reaches them.
        /// </summary>
        public static IDictionary<string, object> ScriptableObjects { get; } = new Dictionary<string, object>();

        public static void RegisterScriptableObject(string scriptKey, object instance)
        {
            ScriptableObjects[scriptKey] = instance;
        }
    }

    public class HtmlDocument
    {
        public HtmlDocument(Uri documentUri)
        {
            DocumentUri = documentUri;
            QueryString = new Dictionary<string, string>();
            foreach (string pair in documentUri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                QueryString[Uri.UnescapeDataString(parts[0])] = (parts.Length > 1) ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            }
        }

        public Uri DocumentUri { get; private set; }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    /// <summary>
    /// A script object: named values, of which functions are <see cref="Func{T, TResult}"/> of the arguments.
    /// </summary>
    public class ScriptObject
    {
        public object GetProperty(string name)
        {
            object value;
            _properties.TryGetValue(name, out value);
            return value;
        }

        public void SetProperty(string name, object value)
        {
            _properties[name] = value;
        }

        public object Invoke(string name, params object[] args)
        {
            Func<object[], object> function = GetProperty(name) as Func<object[], object>;
            if (function == null)
            {
                throw new InvalidOperationException("The script object has no function " + name + ".");
            }

            return function(args);
        }

        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
    }

    public class HtmlWindow : ScriptObject
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class ScriptableMemberAttribute : Attribute
    {
    }
}

namespace System.Windows
{
    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class Dispatcher
    {
        public void BeginInvoke(Action action)
        {
            _queue.Enqueue(action);
        }

        /// <summary>
        /// The UI thread's loop, run by the host's part: runs the queued actions in order, with
        /// those they queue, until none is left.
        /// </summary>
        public void Run()
        {
            while (_queue.Count > 0)
            {
                _queue.Dequeue()();
            }
        }

        private readonly Queue<Action> _queue = new Queue<Action>();
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        OK = 1,
        Cancel = 2
    }

    /// <summary>
    /// The page's own dialog, on the console: the answer is a line of standard input.
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("[{0}] {1} ({2})", caption, messageBoxText, button);
            string answer = Console.ReadLine();
            return (button == MessageBoxButton.OKCancel && (answer == null || answer.Trim() == "Cancel"))
                ? MessageBoxResult.Cancel : MessageBoxResult.OK;
        }
    }
}
