namespace Core
{
    public enum UseCase
    {
        Login,
        Subscription
    }
}
