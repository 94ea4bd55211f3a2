/*
 * The example CMS site: it does the host's part for the two add-ons and nothing more. It registers
 * the CMS stand-in, the migration add-ons and the CMP client, routes the add-ons' controllers at
 * their module paths (EPiServer/{module}/{controller}/{action}), signs every request in through
 * the sign-in stand-in, and renders the site's pages at their URLs.
 */
using Dorvatix.CmpMigration;
using Dorvatix.Common;
using Dorvatix.Example;
using Dorvatix.ImageVaultMigration;
using Microsoft.AspNetCore.Authentication;
using Optimizely.Cmp.Client;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCmsStandIn(builder.Configuration);
builder.Services.AddCoreMigration();
builder.Services.AddImageVaultMigration();
builder.Services.AddCmpMigration();
builder.Services.AddCmpClient(builder.Configuration);
builder.Services.AddControllersWithViews()
    .AddApplicationPart(typeof(ImageVaultMigrationMenuProvider).Assembly)
    .AddApplicationPart(typeof(CmpMigrationMenuProvider).Assembly);
builder.Services.AddAuthentication(SignInStandIn.SchemeName).AddScheme<AuthenticationSchemeOptions, SignInStandIn>(SignInStandIn.SchemeName, null);
builder.Services.AddAuthorization();

var app = builder.Build();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllerRoute("modules", "EPiServer/{module}/{controller}/{action=Index}");
app.MapFallbackToController("Index", "Page");
app.Run();
