namespace Parser.Parsers.Base
{
    /// <summary>
    /// A link's container and quality: Height 0 is audio only, AudioQuality -1 (kbps) is video only.
    /// </summary>
    public class FormatInfo
    {
        private string m_Format;
        private int m_Width;
        private int m_Height;
        private int m_AudioQuality;
        private bool m_Is3D;
        private bool m_Is60FPS;

        public FormatInfo(string format, int height, int audioQuality) : this(format, 0, height, audioQuality, false, false)
        {
        }

        public FormatInfo(string format, int height, int audioQuality, bool is3D, bool is60FPS) : this(format, 0, height, audioQuality, is3D, is60FPS)
        {
        }

        public FormatInfo(string format, int width, int height, int audioQuality, bool is3D, bool is60FPS)
        {
            m_Format = format;
            m_Width = width;
            m_Height = height;
            m_AudioQuality = audioQuality;
            m_Is3D = is3D;
            m_Is60FPS = is60FPS;
        }

        public string Format
        {
            get { return m_Format; }
        }

        public int Width
        {
            get { return m_Width; }
        }

        public int Height
        {
            get { return m_Height; }
        }

        public int AudioQuality
        {
            get { return m_AudioQuality; }
        }

        public bool Is3D
        {
            get { return m_Is3D; }
        }

        public bool Is60FPS
        {
            get { return m_Is60FPS; }
        }
    }
}
