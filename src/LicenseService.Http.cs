/*
 * Holds one HttpClient shared by every LicenseService instance, with requests timing out after 15
 * seconds.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;

namespace Solnevex
{
        public partial class LicenseService
        {
            private static readonly HttpClient _http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }
}
