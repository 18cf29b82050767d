// Stand-in for the product maker's logging SDK (Obrotro.Fma.Sdk): only the members the library calls.
// Messages go to System.Diagnostics.Trace, each with its module name.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Obrotro.Fma.Sdk.Utilities
{
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>
    /// Builds the log of a module.
    /// </summary>
    public interface IStaticLogHelperFactory
    {
        IFmaLog BuildFmaLog();
    }
}

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>
    /// A module's log.
    /// </summary>
    public interface IFmaLog
    {
        void TraceMsg(string message);

        void TraceErr(string message);

        IFmaLog ToSplunk();

        IFmaLog WithProperties(Dictionary<string, object> properties);
    }

    /// <summary>
    /// The log of one module, written to System.Diagnostics.Trace.
    /// </summary>
    public class LogSourceModule : IFmaLog
    {
        private readonly string _name;
        private readonly string _id;
        private readonly bool _toSplunk;
        private readonly Dictionary<string, object> _properties;

        public LogSourceModule(string name, string id) : this(name, id, false, null)
        {
        }

        private LogSourceModule(string name, string id, bool toSplunk, Dictionary<string, object> properties)
        {
            _name = name;
            _id = id;
            _toSplunk = toSplunk;
            _properties = properties;
        }

        public void TraceMsg(string message)
        {
            Trace.WriteLine(Format(message), _name);
        }

        public void TraceErr(string message)
        {
            Trace.TraceError("{0}: {1}", _name, Format(message));
        }

        public IFmaLog ToSplunk()
        {
            return new LogSourceModule(_name, _id, true, _properties);
        }

        public IFmaLog WithProperties(Dictionary<string, object> properties)
        {
            return new LogSourceModule(_name, _id, _toSplunk, properties);
        }

        private string Format(string message)
        {
            if (_properties == null)
            {
                return message;
            }

            return message + " " + string.Join(", ", _properties.Select(property => property.Key + "=" + property.Value));
        }
    }

    /// <summary>
    /// Gives the log that the factory T builds as a static Logger.
    /// </summary>
    public class StaticLogHelper<T> where T : IStaticLogHelperFactory, new()
    {
        public static IFmaLog Logger { get; } = new T().BuildFmaLog();

        protected StaticLogHelper()
        {
        }
    }
}
