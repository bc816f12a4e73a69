using System.Text.Json.Serialization;
using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Contract;
using Valvatra.Pos.Agent.Data;
using Valvatra.Pos.Agent.Endpoints;
using Valvatra.Pos.Agent.Hosting;
using Valvatra.Pos.Agent.Identity;
using Valvatra.Pos.Agent.Storage;
using Valvatra.Pos.Agent.Update;

var builder = WebApplication.CreateBuilder(args);
// Under the Windows service manager the agent runs as the installed service; elsewhere this does nothing.
builder.Host.UseWindowsService(o => o.ServiceName =
    builder.Configuration[$"{AgentUpdateOptions.SectionName}:ServiceName"] ?? new AgentUpdateOptions().ServiceName);

var port = builder.Configuration.GetValue<int?>("Agent:Port") ?? LocalContract.DefaultWellKnownPort;
// The agent listens on loopback only, on Agent:Port or the contract's well-known port.
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

AgentPaths.ConfiguredStateRoot = builder.Configuration["Agent:StateRoot"];
var stateRoot = AgentPaths.StateRoot(builder.Environment.ContentRootPath);
var dbPath = Path.Combine(stateRoot, AgentSqlite.FileName);
// The schema is migrated before any registration, so every store built later sees the current
// schema.
new SchemaMigrator(dbPath, AgentSchemaMigrations.All).Migrate();

builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
// Any origin may call. The correlation header is exposed so browser scripts can read it.
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p
    .AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod().WithExposedHeaders(CapabilityEndpoints.CorrelationHeader)));
builder.Services.AddAgentHost(builder.Configuration, stateRoot, dbPath);
builder.Services.AddPrinting(builder.Configuration, dbPath);
builder.Services.AddPaymentTerminal(builder.Configuration, dbPath);
builder.Services.AddOfflineSync(builder.Configuration, dbPath);
builder.Services.AddBenefitResolution(builder.Configuration, dbPath);
builder.Services.AddCustomer(builder.Configuration, dbPath);
builder.Services.AddSale(builder.Configuration, dbPath);
builder.Services.AddDiagnostics(builder.Configuration, dbPath);
builder.Services.AddLifecycle(builder.Configuration, dbPath);

var app = builder.Build();
app.UseCors();
app.MapCapabilities();
app.MapIdentity();
app.MapLifecycle();

// Orphaned jobs are recovered before enrollment and before the host starts serving requests.
await app.Services.GetRequiredService<IJobRegistry>().RecoverOrphansAsync();

var grant = app.Configuration["Agent:EnrollmentGrant"];
// Enrollment runs only when a grant is configured. Startup continues whatever the outcome; the
// outcome is only logged.
if (!string.IsNullOrWhiteSpace(grant))
{
    var outcome = await app.Services.GetRequiredService<IFirstRunEnrollmentService>().EnrollAsync(grant);
    app.Logger.LogInformation("enrollment: primer arranque → {Outcome}", outcome);
}

app.Run();

public partial class Program;
