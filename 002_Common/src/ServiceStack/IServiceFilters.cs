namespace ServiceStack
{
    /// <summary>
    /// A hook that runs with the request DTO before a service executes.
    /// </summary>
    public interface IServiceBeforeFilter
    {
        void OnBeforeExecute(object requestDto);              
    }

    public interface IServiceAfterFilter
    {
        /// <summary>
        /// The returned object replaces the response.
        /// </summary>
        object OnAfterExecute(object response);
    }
}
