namespace TfsWIExplorer
{
    /// <summary>
    /// A method BackgroundTaskForm runs on a worker thread; its return value is the task's result.
    /// </summary>
    public delegate object AsyncMethodInvocation(object parameter);
}
