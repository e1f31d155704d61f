/*
 * Checks whether a host name currently resolves, either through the Windows DNS API with its cache
 * skipped or through a DNS-over-HTTPS JSON endpoint. The local check asks for an A record first
 * and tries AAAA only if that fails. If the native call throws, it falls back to the managed
 * resolver. The remote check falls back to the local one when the HTTP request fails or throws,
 * and reports the reason to an optional callback. Esperar polls a caller-supplied check until the
 * URL's host resolves or the time budget runs out.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Golem
{
    public static class DnsSinCache
    {
        /// <summary>
        /// Standard DNS record type numbers, passed to DnsQuery_W: A (IPv4) and AAAA (IPv6).
        /// </summary>
        const ushort DNS_TIPO_A = 1;
        const ushort DNS_TIPO_AAAA = 28;

        /// <summary>
        /// Makes each query skip the local resolver cache, so repeated polling sees the current DNS
        /// state rather than a remembered answer.
        /// </summary>
        const uint DNS_QUERY_BYPASS_CACHE = 0x00000008;

        /// <summary>
        /// Returns 0 on success. When a record list comes back it is native memory the caller must
        /// free.
        /// </summary>
        [DllImport("dnsapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "DnsQuery_W")]
        static extern int DnsQuery_W(string nombre, ushort tipo, uint opciones, IntPtr servidores, out IntPtr resultados, IntPtr reservado);

        const int DNS_LIBERAR_LISTA = 1;   // DnsFreeRecordListDeep

        [DllImport("dnsapi.dll")]
        static extern void DnsRecordListFree(IntPtr lista, int formato);

        /// <summary>
        /// Empty or whitespace names are rejected without any query.
        /// </summary>
        public static bool Resuelve(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            try
            {
                if (Pregunta(host, DNS_TIPO_A)) return true;
                return Pregunta(host, DNS_TIPO_AAAA);
            }
            catch (Exception)
            {
                // Reached when the native call itself throws, for example when the library is not
                // available. The managed lookup is then used, and any failure there counts as not
                // resolving.
                try { Dns.GetHostEntry(host); return true; }
                catch (Exception) { return false; }
            }
        }

        public const string DOH = "https://1.1.1.1/dns-query";

        static HttpClient _http;
        /// <summary>
        /// Created on first use and then reused, so every DoH query shares one client and its
        /// 4-second timeout.
        /// </summary>
        static HttpClient Http
        {
            get
            {
                if (_http == null) { _http = new HttpClient(); _http.Timeout = TimeSpan.FromSeconds(4); }
                return _http;
            }
        }

        public static bool ResuelveFuera(string host)
        {
            return ResuelveFuera(host, DOH, null);
        }

        // alCaer recibe la causa cuando la consulta de afuera falla;
        // entonces se vuelve a la resolución local
        public static bool ResuelveFuera(string host, string doh, Action<string> alCaer)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            string motivo;
            try
            {
                // Only type A is asked for, so an IPv6-only name answers Status 0 with no Answer
                // and yields false without a local fallback.
                HttpRequestMessage peticion = new HttpRequestMessage(HttpMethod.Get, doh + "?name=" + Uri.EscapeDataString(host) + "&type=A");
                // Requests the JSON form of the answer instead of binary DNS wire format.
                peticion.Headers.TryAddWithoutValidation("Accept", "application/dns-json");
                using (HttpResponseMessage r = Http.Send(peticion))
                {
                    if (r.IsSuccessStatusCode)
                    {
                        using (StreamReader sr = new StreamReader(r.Content.ReadAsStream()))
                        {
                            JsonNode j = JsonNode.Parse(sr.ReadToEnd());
                            int status = j["Status"].GetValue<int>();          // 0 = NOERROR
                            JsonArray answer = j["Answer"] as JsonArray;       // sin dirección no hay dominio
                            // A well-formed reply is final. For example, NXDOMAIN (Status 3)
                            // returns false without calling alCaer. A reply missing "Status"
                            // throws a NullReferenceException instead, which falls into the catch
                            // and then the fallback.
                            return status == 0 && answer != null && answer.Count > 0;
                        }
                    }
                    else motivo = "HTTP " + (int)r.StatusCode;
                }
            }
            catch (Exception ex) { motivo = ex.GetType().Name + ": " + ex.Message; }
            // Exceptions from the callback are swallowed, so reporting can never block the local
            // fallback.
            if (alCaer != null) { try { alCaer(motivo); } catch (Exception) { } }
            return Resuelve(host);
        }

        static bool Pregunta(string host, ushort tipo)
        {
            IntPtr lista;
            int codigo = DnsQuery_W(host, tipo, DNS_QUERY_BYPASS_CACHE, IntPtr.Zero, out lista, IntPtr.Zero);
            // The list is freed whenever one was returned, whatever the result code. Success is
            // judged by the code alone.
            if (lista != IntPtr.Zero) DnsRecordListFree(lista, DNS_LIBERAR_LISTA);
            return codigo == 0;
        }

        // Espera a que el nombre responda, consultando sin caché cada paso.
        // Para cuando responde o se acaba el plazo. resuelve() devuelve si responde ya.
        public static bool Esperar(string url, Func<string, bool> resuelve, int segundos, int pasoMs)
        {
            string host;
            // A relative or malformed URL returns false without polling.
            try { host = new Uri(url).Host; }
            catch (Exception) { return false; }
            System.Diagnostics.Stopwatch reloj = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                if (resuelve(host)) return true;
                // Checked before sleeping so the loop never sleeps past the budget. With
                // segundos=10 and pasoMs=2000, at 8.5 s elapsed 8500+2000 > 10000 stops the loop.
                // resuelve runs at least once even when segundos is 0.
                if (reloj.ElapsedMilliseconds + pasoMs > segundos * 1000) return false;    // se acaba el plazo, no nos quedamos colgados
                Thread.Sleep(pasoMs);
            }
        }
    }
}
