/*
 * Queries a game server over UDP and parses its reply into a SourceQueryResult. Query sends the
 * fixed A2S_INFO packet and, on a 0x41 reply, sends it once more with the reply's last four bytes
 * appended. It then reads a 0x49 reply field by field, using GetNextNull to find the end of each
 * zero-terminated string. A timer closes the socket after two seconds, and any check that fails
 * returns the result as filled so far.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Selveza.Model
{
    /// <summary>
    /// Success only means that a reply arrived. Fields after the point where parsing stopped keep
    /// their defaults, so a caller cannot assume Name or Players were read.
    /// </summary>
    internal class SourceQueryResult
    {
        public bool Success;
        public IPEndPoint EndPoint;
        public ulong Latency;

        public byte Protocol;
        public string Name;
        public string Map;
        public string Folder;
        public string Game;
        public ulong AppId;
        public byte Players;
        public byte MaxPlayers;
        public byte Bots;
        public byte ServerType;
        public byte Environment;
        public byte Visibility;
        public byte VAC;

        public string Version;
        public byte EDF;
        public ushort Port;
        public ulong SteamID;
        public string Keywords;
        public ulong GameID;
    }

    internal class SourceQuery
    {
        private static byte[] A2S_INFO = new byte[]
        {
            0xFF,0xFF,0xFF,0xFF,0x54,0x53,0x6F,0x75,0x72,0x63,0x65,
            0x20,0x45,0x6E,0x67,0x69,0x6E,0x65,0x20,0x51,0x75,0x65,0x72,0x79,0
        };

        /// <summary>
        /// Calls SendAsync until every byte is reported sent, copying the unsent tail each time.
        /// </summary>
        private static async Task Send(UdpClient client, byte[] data)
        {
            for (int n = 0; n < data.Length;)
            {
                int count = await client.SendAsync(data.Skip(n).ToArray(), data.Length - n);
                n += count;
            }
        }

        public static async Task<SourceQueryResult> Query(string host, int port)
        {
            var result = new SourceQueryResult();
            try
            {
                // The UdpClient is connected to host and port when it is built, so sends and
                // receives need no endpoint. The timer fires once after 2000 ms and closes the
                // socket, which ends a ReceiveAsync that is still waiting with an exception.
                using (var client = new UdpClient(host, port))
                using (new System.Threading.Timer(o => client.Close(), null, 2000, System.Threading.Timeout.Infinite))
                {
                    result.EndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
                    var stopwatch = Stopwatch.StartNew();
                    await Send(client, A2S_INFO);

                    var response = await client.ReceiveAsync();
                    stopwatch.Stop();
                    // Latency covers only the first round trip, in whole milliseconds, and Success
                    // is set before the reply's contents are checked.
                    result.Latency = (ulong)stopwatch.ElapsedMilliseconds;
                    result.Success = true;

                    // A reply must begin with four 0xFF bytes; anything shorter than five bytes or
                    // with another prefix is returned unparsed.
                    if (response.Buffer.Length < 5 || response.Buffer.Take(4).Any(x => x != 0xFF))
                    {
                        return result;
                    }

                    // A 0x41 reply gets exactly one more request and receive; a second 0x41 is not
                    // repeated, and it then fails the 0x49 test below.
                    if (response.Buffer[4] == 0x41)
                    {
                        await Send(client, A2S_INFO.Concat(response.Buffer.Skip(response.Buffer.Length - 4)).ToArray());
                        response = await client.ReceiveAsync();
                        if (response.Buffer.Length < 5 || response.Buffer.Take(4).Any(x => x != 0xFF))
                        {
                            return result;
                        }
                    }

                    if (response.Buffer.Length < 6 || response.Buffer[4] != 0x49)
                    {
                        return result;
                    }

                    // start is the read position and count is the string length from GetNextNull.
                    // After each string, count++ adds the terminator so that start lands on the
                    // next field; for example "ab\0" at offset 6 gives count 2, reads "ab" and
                    // moves start to 9.
                    int start = 5;
                    int count = 0;
                    result.Protocol = response.Buffer[start++];
                    if (!GetNextNull(response.Buffer, start, ref count))
                    {
                        return result;
                    }

                    result.Name = Encoding.UTF8.GetString(response.Buffer, start, count++);
                    start += count;
                    if (!GetNextNull(response.Buffer, start, ref count))
                    {
                        return result;
                    }

                    result.Map = Encoding.UTF8.GetString(response.Buffer, start, count++);
                    start += count;
                    if (!GetNextNull(response.Buffer, start, ref count))
                    {
                        return result;
                    }

                    result.Folder = Encoding.UTF8.GetString(response.Buffer, start, count++);
                    start += count;
                    if (!GetNextNull(response.Buffer, start, ref count))
                    {
                        return result;
                    }

                    result.Game = Encoding.UTF8.GetString(response.Buffer, start, count++);
                    start += count;
                    // Nine bytes follow the four strings: a two-byte little-endian AppId and seven
                    // single bytes, so 0x0A 0x00 gives AppId 10.
                    if (response.Buffer.Length - start < 9)
                    {
                        return result;
                    }
                    result.AppId = (ulong)(response.Buffer[start++] | (response.Buffer[start++] << 8));
                    result.Players = response.Buffer[start++];
                    result.MaxPlayers = response.Buffer[start++];
                    result.Bots = response.Buffer[start++];
                    result.ServerType = response.Buffer[start++];
                    result.Environment = response.Buffer[start++];
                    result.Visibility = response.Buffer[start++];
                    result.VAC = response.Buffer[start++];
                    if (!GetNextNull(response.Buffer, start, ref count))
                    {
                        return result;
                    }

                    result.Version = Encoding.UTF8.GetString(response.Buffer, start, count++);
                    start += count;
                    if (response.Buffer.Length - start < 1)
                    {
                        return result;
                    }
                    // Each set bit of EDF adds an optional field, read in this order: 0x80 a
                    // two-byte port, 0x10 an eight-byte little-endian SteamID, 0x40 a port and a
                    // string, 0x20 the Keywords string, and 0x01 an eight-byte GameID.
                    result.EDF = response.Buffer[start++];
                    if ((result.EDF & 0b1000_0000) > 0)
                    {
                        if (response.Buffer.Length - start < 2)
                        {
                            return result;
                        }
                        result.Port = (ushort)(response.Buffer[start++] | (response.Buffer[start++] << 8));
                    }
                    if ((result.EDF & 0b0001_0000) > 0)
                    {
                        if (response.Buffer.Length - start < 8)
                        {
                            return result;
                        }
                        result.SteamID = response.Buffer[start++] | ((ulong)response.Buffer[start++] << 8) | ((ulong)response.Buffer[start++] << 16) | ((ulong)response.Buffer[start++] << 24) |
                                        ((ulong)response.Buffer[start++] << 32) | ((ulong)response.Buffer[start++] << 40) | ((ulong)response.Buffer[start++] << 48) | ((ulong)response.Buffer[start++] << 56);
                    }
                    if ((result.EDF & 0b0100_0000) > 0)
                    {
                        if (response.Buffer.Length - start < 2)
                        {
                            return result;
                        }
                        result.Port = (ushort)(response.Buffer[start++] | (response.Buffer[start++] << 8));
                        if (!GetNextNull(response.Buffer, start, ref count))
                        {
                            return result;
                        }

                        result.Name = Encoding.UTF8.GetString(response.Buffer, start, count++);
                        start += count;
                    }
                    if ((result.EDF & 0b0010_0000) > 0)
                    {
                        if (!GetNextNull(response.Buffer, start, ref count))
                        {
                            return result;
                        }

                        result.Keywords = Encoding.UTF8.GetString(response.Buffer, start, count++);
                        start += count;
                    }
                    if ((result.EDF & 0b0000_0001) > 0)
                    {
                        if (response.Buffer.Length - start < 8)
                        {
                            return result;
                        }
                        result.GameID = response.Buffer[start++] | ((ulong)response.Buffer[start++] << 8) | ((ulong)response.Buffer[start++] << 16) | ((ulong)response.Buffer[start++] << 24) |
                                       ((ulong)response.Buffer[start++] << 32) | ((ulong)response.Buffer[start++] << 40) | ((ulong)response.Buffer[start++] << 48) | ((ulong)response.Buffer[start++] << 56);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
            }
            catch (SocketException)
            {
            }
            // Exceptions from the timer closing the socket or from a failed lookup or send are
            // swallowed above, and the partly filled result is returned.
            return result;
        }

        /// <summary>
        /// Scans from start for the first zero byte and sets count to its distance from start;
        /// returns false and leaves count unchanged when data ends first.
        /// </summary>
        private static bool GetNextNull(byte[] data, int start, ref int count)
        {
            int value = start;
            for (; start < data.Length; start++)
            {
                if (data[start] == 0)
                {
                    count = start - value;
                    return true;
                }
            }
            return false;
        }
    }
}
