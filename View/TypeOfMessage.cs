namespace TalbeNia.View
{
    public enum TypeOfMessage
    {
        Success,
        Warning,
        Error
    }
}
