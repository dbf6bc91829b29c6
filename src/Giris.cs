/*
 * Entry point that passes a new SahaDefterSektoru and the command-line arguments to
 * Baslat.Calistir.
 */
using CY.Veri;
using CY.Arayuz;
using CY.Belge;

using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;

namespace SahaDefter
{
public static class Giris
{
    /// <summary>
    /// Puts the main thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Calistir's result becomes the process exit code.
        return Baslat.Calistir(new SahaDefterSektoru(), args);
    }
}
}
