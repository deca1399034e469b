// Stand-in for the IDE's COM objects and service provider where a test plays the IDE: one object answers any of the IDE's interfaces, logging each call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Ide
{
    /// <summary>
    /// Answers calls made through any interface: a method without an answer returns its type's default (S_OK for an
    /// HRESULT), and Equals compares identity as a COM object's does; an answer gets the arguments and may set the out ones.
    /// Each call is logged as "name.Method(args)".
    /// </summary>
    public partial class IdeObject : RealProxy, IRemotingTypeInfo
    {
        readonly List<string> _log;
        readonly string _name;
        readonly Dictionary<string, Func<object[], object>> _answers = new Dictionary<string, Func<object[], object>>();

        public IdeObject(List<string> log, string name) : base(typeof(MarshalByRefObject))
        {
            _log = log;
            _name = name;
        }

        public IdeObject Answer(string method, Func<object[], object> answer)
        {
            _answers[method] = answer;
            return this;
        }

        public object Object => GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            var parameters = method.GetParameters();
            var args = call.Args.ToArray();
            for (int i = 0; i < args.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (args[i] == null && type.IsByRef && type.GetElementType().IsValueType)
                    args[i] = Activator.CreateInstance(type.GetElementType());
            }
            _log.Add(_name + "." + method.Name + "(" + string.Join(", ", args.Where((a, i) => !parameters[i].IsOut)) + ")");
            object result = null;
            if (_answers.TryGetValue(method.Name, out var answer))
                result = answer(args);
            else if (method.DeclaringType == typeof(object) && method.Name == nameof(Equals))
                result = ReferenceEquals(args[0], GetTransparentProxy());
            else if (method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                result = Activator.CreateInstance(method.ReturnType);
            return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }

        string IRemotingTypeInfo.TypeName { get; set; }

        // COM objects are not dynamic objects of the DLR: the C# binder binds them by their own members.
        bool IRemotingTypeInfo.CanCastTo(Type fromType, object o) => fromType.IsInterface && fromType != typeof(System.Dynamic.IDynamicMetaObjectProvider);
    }

    /// <summary>The IDE's global service provider: services by the type they are asked for.</summary>
    public partial class IdeServices : IServiceProvider
    {
        public readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        public object GetService(Type serviceType) => Services.TryGetValue(serviceType, out var service) ? service : null;
    }
}
