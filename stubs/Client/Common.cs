// Stand-in for the client library that the program was written against:
// the response models, the UI interface and the local providers that Program hands to its context.
using Obvino.Common.Crypto;
using Obvino.Common.Http;

namespace Obvino.Common.Proto
{
    public class ResponseModel
    {
        public bool Success { get; set; }
        public string? Message { get; set; }

        public bool IsSuccess() => Success;

        public bool IsError() => !Success;
    }
}

namespace Obvino.Common.Http
{
    public class HttpResponseModel<T> : Obvino.Common.Proto.ResponseModel
    {
        public T? Data { get; set; }
    }

    public class StringResponse
    {
        public string Value { get; set; } = "";
    }
}

namespace Obvino.Common.Client.Api
{
    public class CommonContext
    {
        public static HttpResponseModel<StringResponse> ErrorStringResponse(string message) => new() { Message = message };

        public static HttpResponseModel<StringResponse> SuccessStringResponse(string value) => new() { Success = true, Data = new StringResponse { Value = value } };
    }
}

namespace Obvino.Common.Client.UI
{
    public interface IUserInteraction
    {
        void HideQrCodeWindow(string? sessionId);
        void ShowQrCodeWindow(string sessionId, string qrString);
        Task ShowQrCodeWindowAsync(string sessionId, string qrString);
        void ShowError(string message);
        void ShowMessage(string message);
        void ShowMessageWindow(string title);
        void HideMessageWindow();
        Task<HttpResponseModel<StringResponse>> GetUserInputAsync(string inputContext);
        void SetDescription(string title, string description);
        void SetTunnelServiceUri(string tunnelServiceUri);
    }
}

namespace Obvino.Common.Client.Cookie
{
    public interface ICookieProvider
    {
    }

    public class FileCookieProvider(string folder) : ICookieProvider
    {
        public string Folder { get; } = folder;
    }
}

namespace Obvino.Common.Data
{
    public class FileAsymKeyItemProvider(string folder) : IAsymKeyItemProvider
    {
        public string Folder { get; } = folder;
    }
}
