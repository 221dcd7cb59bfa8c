global using Microsoft.AspNetCore.Components;
global using Microsoft.Extensions.DependencyInjection;
global using Microsoft.Maui.Hosting;
global using Microsoft.Maui.Storage;
