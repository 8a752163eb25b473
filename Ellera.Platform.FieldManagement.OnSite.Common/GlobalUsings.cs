global using System.Diagnostics;
global using System.Text.RegularExpressions;
global using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
global using Light.GuardClauses;
global using Microsoft.Extensions.Logging;
