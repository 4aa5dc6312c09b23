// Stand-in for the IDE's COM objects: hands a stub object out as any EnvDTE interface. A call on
// the interface runs the stub's public member of the same name and argument count (get_X, set_X,
// add_X included); stub objects that come back, also in ref arguments, are handed out the same
// way, one proxy per object, so == between them works.
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace devenv
{
	public interface IStub {}

	public class Proxy: RealProxy, IRemotingTypeInfo
	{
		private static Hashtable proxies= new Hashtable(); // stub -> its proxy
		private object target;

		private Proxy(object target): base(typeof(IStub))
		{
			this.target= target;
		}

		public static object Wrap(object o)
		{
			if(o==null || o.GetType().Assembly!=typeof(Proxy).Assembly) return o;
			lock(proxies)
			{
				if(!proxies.Contains(o)) proxies[o]= new Proxy(o).GetTransparentProxy();
				return proxies[o];
			}
		}

		public string TypeName
		{
			get{return target.GetType().FullName;}
			set{}
		}

		public bool CanCastTo(Type type, object o)
		{
			return true;
		}

		public override IMessage Invoke(IMessage message)
		{
			IMethodCallMessage call= (IMethodCallMessage)message;
			object[] args= call.Args;
			foreach(MethodInfo method in target.GetType().GetMethods())
				if(method.Name==call.MethodName && method.GetParameters().Length==args.Length)
					try
					{
						object result;
						lock(Ide.sync) result= method.Invoke(target, args);
						for(int i=0; i<args.Length; i++) args[i]= Wrap(args[i]);
						return new ReturnMessage(Wrap(result), args, args.Length, call.LogicalCallContext, call);
					}
					catch(TargetInvocationException e)
					{
						return new ReturnMessage(e.InnerException, call);
					}
			return new ReturnMessage(new NotImplementedException(target.GetType().Name + "." + call.MethodName), call);
		}
	}
}
