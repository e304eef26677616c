using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class ApiHttp
    {
        public static string? BaseUrl => throw new NotImplementedException();

        public static HttpClient CreateHttpClient() => throw new NotImplementedException();

        public static Task<T?> GetAsync<T>(string path, CancellationToken ct = default) => throw new NotImplementedException();

        public static Task<TRes?> PostAsync<TReq, TRes>(string path, TReq body, CancellationToken ct = default) => throw new NotImplementedException();
    }
}
