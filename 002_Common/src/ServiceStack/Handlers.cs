namespace ServiceStack
{
    /// <summary>
    /// Interfaces that return object hand back a response; the Void variants return nothing.
    /// </summary>
    public interface IAny<in T>
    {
        object Any(T request);
    }

    public interface IGet<in T>
    {
        object Get(T request);
    }

    public interface IPost<in T>
    {
        object Post(T request);
    }

    public interface IPut<in T>
    {
        object Put(T request);
    }

    public interface IDelete<in T>
    {
        object Delete(T request);
    }

    public interface IPatch<in T>
    {
        object Patch(T request);
    }

    public interface IAnyVoid<in T>
    {
        void Any(T request);
    }

    public interface IGetVoid<in T>
    {
        void Get(T request);
    }

    public interface IPostVoid<in T>
    {
        void Post(T request);
    }

    public interface IPutVoid<in T>
    {
        void Put(T request);
    }

    public interface IDeleteVoid<in T>
    {
        void Delete(T request);
    }

    public interface IPatchVoid<in T>
    {
        void Patch(T request);
    }

    /// <summary>
    /// Handler for the HTTP OPTIONS verb.
    /// </summary>
    public interface IOptions<in T>
    {
        object Options(T request);
    }

    public interface IOptionsVoid<in T>
    {
        void Options(T request);
    }
}
