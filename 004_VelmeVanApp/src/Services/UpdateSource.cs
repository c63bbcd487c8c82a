using System.Net.Http;
using System.Security.Cryptography;
using VelmeVan.Core.Updates;
using VelmeVan.Sync.FileProviders;

namespace VelmeVan.App.Services;
