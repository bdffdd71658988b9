/*
 * Acts as a projector channel for the stage. Its transparent proxy can be cast to the service
 * interface and to ICommunicationObject. Every service call lands in Invoke, which logs it and
 * returns a scripted or default result, while channel calls only record whether Abort was made.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using VideoBas;

namespace RealtimeVideoProjector.Tests
{
    /// <summary>
    /// A projector channel that records each call with its arguments and answers with the
    /// value set for that operation, or the return type's default.
    /// </summary>
    internal class RecordingProjector : RealProxy, System.Runtime.Remoting.IRemotingTypeInfo
    {
        public readonly List<KeyValuePair<string, object[]>> Calls = new List<KeyValuePair<string, object[]>>();
        /// <summary>
        /// Keyed by method name alone, so overloads share one answer; the function receives the
        /// call's arguments.
        /// </summary>
        public readonly Dictionary<string, Func<object[], object>> Answers = new Dictionary<string, Func<object[], object>>();
        public bool Aborted;

        public RecordingProjector() : base(typeof(IVideoProjectorService))
        {
        }

        public VideoProjectorServiceAdapter Adapter()
        {
            return new VideoProjectorServiceAdapter((IVideoProjectorService)GetTransparentProxy());
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            object result = null;
            // Channel calls such as Abort are not logged, and Aborted stays true once any Abort
            // arrives.
            if (call.MethodBase.DeclaringType == typeof(ICommunicationObject))
                Aborted |= call.MethodName == "Abort";
            else
            {
                Calls.Add(new KeyValuePair<string, object[]>(call.MethodName, call.Args));
                Func<object[], object> answer;
                Type returns = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                if (Answers.TryGetValue(call.MethodName, out answer)) result = answer(call.Args);
                else if (returns.IsValueType && returns != typeof(void)) result = Activator.CreateInstance(returns);
            }
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType == typeof(IVideoProjectorService) || fromType == typeof(ICommunicationObject);
        }
    }
}
