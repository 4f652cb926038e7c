// Example host: loads the TDMSAPI controller over the stand-in of the host server (stubs/Tdms).
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using Tdms;
using TDMSAPI;

// Threads that set no culture of their own parse and format by Russian rules whenever no culture
// is passed, for example with DateTime.Parse.
CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ru-RU");
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddTdmsServer();
builder.Services.AddTdmsSignIn();
builder.Services.AddCors(options => options.AddPolicy("AllowAllOrigins", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
// Loads the controllers of the assembly that holds TDMSAPIController, so that MapControllers finds
// them.
builder.Services.AddControllers().AddApplicationPart(typeof(TDMSAPIController).Assembly);

var app = builder.Build();
app.UseCors();
// Authentication must run before authorization, so that the user is known when access is checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapTdmsSignIn();
app.MapControllers();
app.Run();

public partial class Program { }
