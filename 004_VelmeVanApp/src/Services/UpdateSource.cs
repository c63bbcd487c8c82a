using System.Net.Http;
using System.Security.Cryptography;

namespace VelmeVan.App.Services;
