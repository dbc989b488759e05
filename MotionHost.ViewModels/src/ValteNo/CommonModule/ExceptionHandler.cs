/*
 * Lets one callback set in HandleAction decide whether an exception was handled. HandleException
 * returns false when no callback is set; otherwise it returns the callback's result. Default is a
 * shared instance.
 */
namespace ValteNo.CommonModule
{
    public class ExceptionHandler
    {
        public Func<Exception, string, Task<bool>>? HandleAction { get; set; }

        public static ExceptionHandler Default { get; } = new ExceptionHandler();

        public async Task<bool> HandleException(Exception exception, string message)
        {
            bool canHandle = HandleAction is not null;
            if (canHandle) {
                canHandle = await HandleAction!(exception, message);
            }
            return canHandle;
        }
    }
}
