// Stand-in for FM.LiveSwitch (library not served): the delegate types the suite's
// deferred-call wrappers (Fennedor.Reactiv.DirectX ActionLinqN / FunctionLinqN) take.
namespace FM.LiveSwitch
{
    public delegate void Action0();
    public delegate void Action1<T1>(T1 p1);
    public delegate void Action2<T1, T2>(T1 p1, T2 p2);
    public delegate void Action3<T1, T2, T3>(T1 p1, T2 p2, T3 p3);
    public delegate void Action4<T1, T2, T3, T4>(T1 p1, T2 p2, T3 p3, T4 p4);
    public delegate void Action5<T1, T2, T3, T4, T5>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5);
    public delegate void Action6<T1, T2, T3, T4, T5, T6>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6);

    public delegate TR Function0<TR>();
    public delegate TR Function1<T1, TR>(T1 p1);
    public delegate TR Function2<T1, T2, TR>(T1 p1, T2 p2);
    public delegate TR Function3<T1, T2, T3, TR>(T1 p1, T2 p2, T3 p3);
    public delegate TR Function4<T1, T2, T3, T4, TR>(T1 p1, T2 p2, T3 p3, T4 p4);
    public delegate TR Function5<T1, T2, T3, T4, T5, TR>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5);
    public delegate TR Function6<T1, T2, T3, T4, T5, T6, TR>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6);
}
