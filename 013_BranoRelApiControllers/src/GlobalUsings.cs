// The namespaces an ASP.NET Core (Microsoft.NET.Sdk.Web) project imports implicitly; this part is built
// with Microsoft.NET.Sdk plus the ASP.NET Core framework reference, so they are listed here.
global using System.Net.Http.Json;
global using Microsoft.AspNetCore.Builder;
global using Microsoft.AspNetCore.Hosting;
global using Microsoft.AspNetCore.Http;
global using Microsoft.AspNetCore.Routing;
global using Microsoft.Extensions.Configuration;
global using Microsoft.Extensions.DependencyInjection;
global using Microsoft.Extensions.Hosting;
global using Microsoft.Extensions.Logging;
