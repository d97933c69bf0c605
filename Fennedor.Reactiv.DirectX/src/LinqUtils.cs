/*
 * Binds a delegate to a fixed list of arguments at construction and invokes it later through Run,
 * with Action and Function variants for zero to six arguments. Each Run calls the same stored
 * delegate with the same stored values, so it can be repeated, and the Function variants hand back
 * the delegate's result on every call without caching it. After each invocation GC.KeepAlive keeps
 * the wrapper, and so its stored delegate and arguments, reachable until the call has returned.
 */
using System;
using FM.LiveSwitch;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace Fennedor.Reactiv.DirectX
{
    /// <summary>
    /// With nothing to bind, this form only defers the call and ties the delegate's lifetime to
    /// this object.
    /// </summary>
    public class ActionLinq0 : Object
	{
        
        /// <summary>
        /// Set once in the constructor and never replaced, so every Run invokes the same delegate.
        /// </summary>
        private Action0 action;
        
        /// <summary>
        /// There is no null check; a null delegate shows up only when Run invokes it, as a
        /// NullReferenceException.
        /// </summary>
        public ActionLinq0(Action0 act)
        {
            action = act;
        }
        
        /// <summary>
        /// If the delegate throws, the exception leaves Run unchanged and the KeepAlive line is not
        /// reached.
        /// </summary>
        public void Run()
		{
            action();
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// For example new ActionLinq1&lt;int&gt;(f, 5) followed by Run() calls f(5), and a second Run
    /// calls f(5) again.
    /// </summary>
    public class ActionLinq1<T1> : Object
	{
        
        private Action1<T1> action;
        /// <summary>
        /// For a value type this is a copy taken at construction, so later changes to the caller's
        /// variable are not seen; for a reference type it is the same object, so changes made to
        /// that object are seen.
        /// </summary>
        private T1 p1;
        
        public ActionLinq1(Action1<T1> act, T1 a1)
		{
            action = act;
            p1 = a1;
        }
        
        public void Run()
		{
            action(p1);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Arguments are passed to the delegate in constructor order, a1 as the first parameter and a2
    /// as the second.
    /// </summary>
    public class ActionLinq2<T1, T2> : Object
	{
        
        private Action2<T1, T2> action;
        private T1 p1;
        private T2 p2;
        
        public ActionLinq2(Action2<T1, T2> act, T1 a1, T2 a2)
		{
            action = act;
            p1 = a1;
            p2 = a2;
        }
        
        public void Run()
		{
            action(p1, p2);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Three-argument form; the argument handling matches the smaller forms, only the count
    /// differs.
    /// </summary>
    public class ActionLinq3<T1, T2, T3> : Object
	{
        
        private Action3<T1, T2, T3> action;
        private T1 p1;
        private T2 p2;
        private T3 p3;
        
        public ActionLinq3(Action3<T1, T2, T3> act, T1 a1, T2 a2, T3 a3)
		{
            action = act;
            p1 = a1;
            p2 = a2;
            p3 = a3;
        }
        
        public void Run()
		{
            action(p1, p2, p3);
            GC.KeepAlive(this);
        }
    }

    public class ActionLinq4<T1, T2, T3, T4> : Object
	{
        
        private Action4<T1, T2, T3, T4> action;
        private T1 p1;
        private T2 p2;
        private T3 p3;
        private T4 p4;
        
        public ActionLinq4(Action4<T1, T2, T3, T4> act, T1 a1, T2 a2, T3 a3, T4 a4)
		{
            action = act;
            p1 = a1;
            p2 = a2;
            p3 = a3;
            p4 = a4;
        }
        
        public void Run()
		{
            action(p1, p2, p3, p4);
            GC.KeepAlive(this);
        }
    }
    
    public class ActionLinq5<T1, T2, T3, T4, T5> : Object
	{
        
        private Action5<T1, T2, T3, T4, T5> action;
        private T1 p1;
        private T2 p2;
        private T3 p3;
        private T4 p4;
        private T5 p5;
        
        public ActionLinq5(Action5<T1, T2, T3, T4, T5> act, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5)
		{
            action = act;
            p1 = a1;
            p2 = a2;
            p3 = a3;
            p4 = a4;
            p5 = a5;
        }
        
        public void Run()
		{
            action(p1, p2, p3, p4, p5);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Six is the largest arity here, for the Action variants as for the Function variants.
    /// </summary>
    public class ActionLinq6<T1, T2, T3, T4, T5, T6> : Object
	{
        
        private Action6<T1, T2, T3, T4, T5, T6> action;
        private T1 p1;
        private T2 p2;
        private T3 p3;
        private T4 p4;
        private T5 p5;
        private T6 p6;
        
        public ActionLinq6(Action6<T1, T2, T3, T4, T5, T6> act, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6)
		{
            action = act;
            p1 = a1;
            p2 = a2;
            p3 = a3;
            p4 = a4;
            p5 = a5;
            p6 = a6;
        }
        
        public void Run()
		{
            action(p1, p2, p3, p4, p5, p6);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Function counterpart of ActionLinq0: Run returns what the delegate returns instead of
    /// discarding it.
    /// </summary>
    public class FunctionLinq0<TR> : Object
	{
        
        private Function0<TR> function;
        
        public FunctionLinq0(Function0<TR> fcn)
		{
            function = fcn;
        }
        
        public TR Run()
		{
            // The result is stored in a local so that KeepAlive runs after the call completes and
            // before the value is returned.
            TR tr = function();
            GC.KeepAlive(this);
            return tr;
        }
    }

    /// <summary>
    /// For example new FunctionLinq1&lt;int, string&gt;(f, 3).Run() returns f(3); since nothing is
    /// cached, each Run calls f again, and a delegate with side effects may return a different
    /// value each time.
    /// </summary>
    public class FunctionLinq1<T1, TR> : Object
	{
        
        private Function1<T1, TR> function;
        private T1 p1;
        
        public FunctionLinq1(Function1<T1, TR> fcn, T1 a1)
		{
            function = fcn;
            p1 = a1;
        }
        
        public TR Run()
		{
            TR tr = function(p1);
            GC.KeepAlive(this);
            return tr;
        }
    }

    public class FunctionLinq2<T1, T2, TR> : Object
	{
        
        private Function2<T1, T2, TR> function;
        private T1 p1;
        private T2 p2;
        
        public FunctionLinq2(Function2<T1, T2, TR> fcn, T1 a1, T2 a2)
		{
            function = fcn;
            p1 = a1;
            p2 = a2;
        }
        
        public TR Run()
		{
            TR tr = function(p1, p2);
            GC.KeepAlive(this);
            return tr;
        }
    }

    public class FunctionLinq3<T1, T2, T3, TR> : Object
	{
        
        private Function3<T1, T2, T3, TR> function;
        private T1 p1;
        private T2 p2;
        private T3 p3;
        
        public FunctionLinq3(Function3<T1, T2, T3, TR> fcn, T1 a1, T2 a2, T3 a3)
		{
            function = fcn;
            p1 = a1;
            p2 = a2;
            p3 = a3;
        }
        
        public TR Run()
		{
            TR tr = function(p1, p2, p3);
            GC.KeepAlive(this);
            return tr;
        }
    }
    
    public class FunctionLinq4<T1, T2, T3, T4, TR> : Object
	{
        
        private Function4<T1, T2, T3, T4, TR> function;
        private T1 p1;
        private T2 p2;
        private T3 p3;
        private T4 p4;
        
        public FunctionLinq4(Function4<T1, T2, T3, T4, TR> fcn, T1 a1, T2 a2, T3 a3, T4 a4)
		{
            function = fcn;
            p1 = a1;
            p2 = a2;
            p3 = a3;
            p4 = a4;
        }
        
        public TR Run()
		{
            TR tr = function(p1, p2, p3, p4);
            GC.KeepAlive(this);
            return tr;
        }
    }
    
    public class FunctionLinq5<T1, T2, T3, T4, T5, TR> : Object
	{
        
        private Function5<T1, T2, T3, T4, T5, TR> function;
        private T1 p1;
        private T2 p2;
        private T3 p3;
        private T4 p4;
        private T5 p5;
        
        public FunctionLinq5(Function5<T1, T2, T3, T4, T5, TR> fcn, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5)
		{
            function = fcn;
            p1 = a1;
            p2 = a2;
            p3 = a3;
            p4 = a4;
            p5 = a5;
        }
        
        public TR Run()
		{
            TR tr = function(p1, p2, p3, p4, p5);
            GC.KeepAlive(this);
            return tr;
        }
    }

    /// <summary>
    /// Largest Function form: six bound arguments, with the result type as the last type parameter.
    /// </summary>
    public class FunctionLinq6<T1, T2, T3, T4, T5, T6, TR> : Object
	{
        
        private Function6<T1, T2, T3, T4, T5, T6, TR> function;
        private T1 p1;
        private T2 p2;
        private T3 p3;
        private T4 p4;
        private T5 p5;
        private T6 p6;
        
        public FunctionLinq6(Function6<T1, T2, T3, T4, T5, T6, TR> fcn, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6)
		{
            function = fcn;
            p1 = a1;
            p2 = a2;
            p3 = a3;
            p4 = a4;
            p5 = a5;
            p6 = a6;
        }
        
        public TR Run()
		{
            TR tr = function(p1, p2, p3, p4, p5, p6);
            GC.KeepAlive(this);
            return tr;
        }
    }
}
