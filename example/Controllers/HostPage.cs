// The host's plain HTML pages (nopCommerce's own pages are not rebuilt: these show what the jobs need).
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace Example.Controllers
{
    public static class HostPage
    {
        public static string Encode(object value) => WebUtility.HtmlEncode(value?.ToString());

        public static ContentResult Render(string title, string body, int statusCode = 200) => new ContentResult
        {
            Content = $"<!DOCTYPE html><html><head><title>{Encode(title)}</title></head><body><h1>{Encode(title)}</h1>{body}</body></html>",
            ContentType = "text/html; charset=utf-8",
            StatusCode = statusCode
        };
    }
}
