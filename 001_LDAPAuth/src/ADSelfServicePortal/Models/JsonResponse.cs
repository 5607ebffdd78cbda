namespace ADSelfServicePortal.Models
{
    /// <summary>
    /// An answer of the verification actions: whether it passed, and the message.
    /// </summary>
    public class JsonResponse<TResult, TMessage>
    {
        public JsonResponse(TResult result, TMessage message)
        {
            Result = result;
            Message = message;
        }

        public TResult Result { get; }

        public TMessage Message { get; }
    }
}
