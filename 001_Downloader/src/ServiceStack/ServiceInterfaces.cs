/*
 * Service contracts with one pair per HTTP verb plus Any, where the Void form handles a request
 * and returns nothing and the other returns an object response. GenerateBodyParameter holds three
 * int constants, IfNotDisabled 0, Always 1 and Never 2. The two filter interfaces take the request
 * DTO before execution and the response after it.
 */
namespace ServiceStack
{
    public static class GenerateBodyParameter
    {
        public const int IfNotDisabled = 0;
        public const int Always = 1;
        public const int Never = 2;
    }

    public interface IAnyVoid<T>
    {
        void Any(T request);
    }

    public interface IAny<T>
    {
        object Any(T request);
    }

    public interface IDeleteVoid<T>
    {
        void Delete(T request);
    }

    public interface IDelete<T>
    {
        object Delete(T request);
    }

    public interface IGetVoid<T>
    {
        void Get(T request);
    }

    public interface IGet<T>
    {
        object Get(T request);
    }

    public interface IOptionsVoid<T>
    {
        void Options(T request);
    }

    public interface IOptions<T>
    {
        object Options(T request);
    }

    public interface IPatchVoid<T>
    {
        void Patch(T request);
    }

    public interface IPatch<T>
    {
        object Patch(T request);
    }

    public interface IPostVoid<T>
    {
        void Post(T request);
    }

    public interface IPost<T>
    {
        object Post(T request);
    }

    public interface IPutVoid<T>
    {
        void Put(T request);
    }

    public interface IPut<T>
    {
        object Put(T request);
    }

    public interface IServiceAfterFilter
    {
        /// <summary>
        /// Returns an object, so it can pass the response through unchanged or give back a
        /// different one.
        /// </summary>
        object OnAfterExecute(object response);
    }

    public interface IServiceBeforeFilter
    {
        void OnBeforeExecute(object requestDto);
    }
}
