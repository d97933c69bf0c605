namespace Fennedor.Reactiv.Events
{
    /// <summary>
    /// The kind of source a combo device message is about: a capture device, a conference camera,
    /// an incoming stream or a screen mirror.
    /// </summary>
    public enum ComboDeviceType
    {
        Device,
        Camera,
        Stream,
        Mirror
    }

    /// <summary>
    /// Direction of a reference count change.
    /// </summary>
    public enum RefCountType
    {
        Increment,
        Decrement
    }
}
