/*
 * Queries a server given as "IP:port" through SampQueryApi.SampQuery on a thread-pool thread. It
 * writes the player count, maximum and ping into the given WPF controls through the dispatcher.
 * Failures become placeholder texts: socket and aggregate errors show "Оффлайн", a malformed
 * address shows "Ошибка", and anything else shows "—". GetPlayerNicknamesAsync uses the same
 * address checks and returns an empty list on any failure.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SampLauncher
{
    public static class ServerOnlineService
    {
        public static async Task UpdateServerOnlineAsync(
            string address,
            TextBlock label,
            ProgressBar bar,
            TextBlock pingLabel,
            Dispatcher dispatcher)
        {
            try
            {
                var data = await Task.Run(() =>
                {
                    var parts = address.Split(':');
                    if (parts.Length != 2)
                        throw new FormatException($"Неверный формат «{address}»");

                    var host = parts[0];
                    if (!IPAddress.TryParse(host, out var ip))
                        throw new FormatException($"Неверный IP «{host}»");

                    // ushort limits the port to 0–65535, so "70000" is rejected.
                    if (!ushort.TryParse(parts[1], out var port))
                        throw new FormatException($"Неверный порт «{parts[1]}»");

                    var query = new SampQueryApi.SampQuery(host, port);
                    return query.GetServerInfo();
                });

                // Invoke blocks until the UI thread has run this. Maximum is set before Value
                // because ProgressBar clamps Value to its current Maximum.
                dispatcher.Invoke(() =>
                {
                    label.Text = data.Players.ToString();
                    bar.Maximum = data.MaxPlayers;
                    bar.Value = data.Players;
                    pingLabel.Text = data.ServerPing > 0 ? data.ServerPing.ToString() : "—";
                });
            }
            catch (System.Net.Sockets.SocketException)
            {
                // await rethrows the first inner exception unwrapped, so a SocketException from
                // the query lands here.
                dispatcher.Invoke(() =>
                {
                    label.Text = "Оффлайн";
                    bar.Value = 0;
                    pingLabel.Text = "—";
                });
            }
            catch (FormatException)
            {
                dispatcher.Invoke(() =>
                {
                    label.Text = "Ошибка";
                    bar.Value = 0;
                    pingLabel.Text = "—";
                });
            }
            catch (AggregateException)
            {
                // Only an AggregateException thrown as such by the query code reaches here,
                // because await itself unwraps.
                dispatcher.Invoke(() =>
                {
                    label.Text = "Оффлайн";
                    bar.Value = 0;
                    pingLabel.Text = "—";
                });
            }
            catch (Exception)
            {
                dispatcher.Invoke(() =>
                {
                    label.Text = "—";
                    bar.Value = 0;
                    pingLabel.Text = "—";
                });
            }
        }
        /// <summary>
        /// Every failure, including a malformed address, yields an empty list, so callers cannot
        /// tell an unreachable server from an empty one.
        /// </summary>
        public static async Task<List<SampQueryApi.SampServerPlayerData>> GetPlayerNicknamesAsync(string address)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var parts = address.Split(':');
                    if (parts.Length != 2)
                        throw new FormatException($"Неверный формат «{address}»");

                    var host = parts[0];
                    // The host is only validated here. The original string is what gets passed to
                    // SampQuery.
                    if (!IPAddress.TryParse(host, out _))
                        throw new FormatException($"Неверный IP «{host}»");

                    if (!ushort.TryParse(parts[1], out var port))
                        throw new FormatException($"Неверный порт «{parts[1]}»");

                    var query = new SampQueryApi.SampQuery(host, port);

                    return query.GetServerPlayers();
                }
                catch
                {
                    // В случае ошибки возвращаем пустой список
                    return new List<SampQueryApi.SampServerPlayerData>();
                }
            });
        }
    }
}
