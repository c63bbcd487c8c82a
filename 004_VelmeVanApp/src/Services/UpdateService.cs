/*
 * Names three operating-system kinds; MacOS is value 0 and the default.
 */
using System.Security.Cryptography;

namespace VelmeVan.App.Services;

public enum UpdateOs { MacOS, Windows, Other }
