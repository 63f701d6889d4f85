namespace SOS.Operations
{
    public enum OperationState
    {
        Working,
        Finished
    }

    /// <summary>
    /// A named piece of work whose state text is made by Formatter.
    /// </summary>
    public abstract class Operation
    {
        public static OperationMessageFormatter Formatter { get; set; }

        public string Name { get; protected set; }

        public OperationState State { get; protected set; }

        public override string ToString()
        {
            return Formatter.Format(this);
        }
    }

    public class OperationMessageFormatter
    {
        public string Format(Operation operation)
        {
            return string.Format("{0}: {1}", operation.Name, operation.State);
        }
    }
}

namespace SOS.UI.Shared
{
    public static class Design
    {
        /// <summary>
        /// True while a designer, not the program, hosts the views.
        /// </summary>
        public static bool Mode { get; set; } = true;
    }

    public static class SOSUISharedContextInitializer
    {
        public static void Initialize()
        {
            SOSOnlineBackup.Client.Library.Context.I = new SOSOnlineBackup.Client.Library.Context();
        }
    }
}
