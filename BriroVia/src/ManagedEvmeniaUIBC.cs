namespace evmenia.miramirror.@managed.sdk
{
    /// <summary>
    /// One touch point of a UIBC (user input back channel) report sent to a Miracast source.
    /// </summary>
    public struct ManagedEvmeniaUIBCTouch
    {
        public sbyte m_id;
        public int m_win_width;
        public int m_win_height;
        public int m_x;
        public int m_y;
        public bool m_touchDown;
        public int m_pressure;
    }

    /// <summary>
    /// One pen point of a UIBC report sent to a Miracast source.
    /// </summary>
    public struct ManagedEvmeniaUIBCPen
    {
        public sbyte m_id;
        public int m_win_width;
        public int m_win_height;
        public int m_x;
        public int m_y;
        public int m_pressure;
        public bool m_tipSwitch;
    }
}
