namespace Configuration
{
    public enum LiveVideoMode
    {
        Current,
        Begnining
    }
}
