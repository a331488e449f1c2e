/*
 * Action filter that lets a request through only from a loopback address or from an address in an
 * allow-list. The list is read once, in the constructor, from the SafeIpList configuration value.
 * Entries are semicolon-separated, and each is either a single IP address or an IPv4 block written
 * as a.b.c.d/n, which ParseAddress expands into individual host addresses. OnActionExecuting
 * compares the caller's address with that precomputed list. When nothing matches, it replaces the
 * action result with a localized message and status 403.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Renvevio.Interfaces;
using Renvevio.Localization;

namespace WebApplication.Filters
{
    public class ClientIpCheckFilterAttribute : ActionFilterAttribute
    {
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Holds every allowed address as a separate entry, so a /16 block adds 65534 items and
        /// each check scans them in turn.
        /// </summary>
        private readonly List<IPAddress> _safeIp = new List<IPAddress>();

        public ClientIpCheckFilterAttribute(IConfiguration configuration, IStringLocalizer stringLocalizer)
        {
            _stringLocalizer = stringLocalizer;
            var safeList = configuration.GetSection("SafeIpList").Value;
            if (safeList != null)
            {
                var ips = safeList.Split(';', StringSplitOptions.RemoveEmptyEntries);
                foreach (var ip in ips)
                {
                    // Entries that are neither a parseable address nor a matching block are
                    // skipped without error.
                    if (IPAddress.TryParse(ip, out var addr))
                    {
                        _safeIp.Add(addr);
                    }
                    else
                    {
                        var regex = new Regex(
                            @"(25[0-5]|2[0-4]\d|[0-1]\d{2}|[1-9]?\d)\.(25[0-5]|2[0-4]\d|[0-1]\d{2}|[1-9]?\d)\.(25[0-5]|2[0-4]\d|[0-1]\d{2}|[1-9]?\d)\.(25[0-5]|2[0-4]\d|[0-1]\d{2}|[1-9]?\d)\/([0-9]*)");
                        var match = regex.Match(ip);
                        if (match != null && match.Success)
                        {
                            var netAddr = new IPAddress(new[]
                            {
                                byte.Parse(match.Groups[1].Value),
                                byte.Parse(match.Groups[2].Value),
                                byte.Parse(match.Groups[3].Value),
                                byte.Parse(match.Groups[4].Value)
                            });

                            // The four captured octets form the base address and group 5 supplies
                            // the prefix length.
                            _safeIp.AddRange(ParseAddress(netAddr, int.Parse(match.Groups[5].Value)));
                        }
                    }
                }
            }
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);
            var remoteIp = context.HttpContext.Connection.RemoteIpAddress;
            var denied = true;
            // A client on IPv6 with an IPv4-mapped address is converted so it can equal an IPv4
            // entry in the list.
            if (remoteIp.IsIPv4MappedToIPv6)
            {
                remoteIp = remoteIp.MapToIPv4();
            }

            if (IPAddress.IsLoopback(remoteIp))
            {
                denied = false;
            }
            else if (_safeIp.Any(e => e.Equals(remoteIp)))
            {
                denied = false;
            }

            if (denied)
            {
                // Setting Result short-circuits the pipeline, so the action never runs for a
                // denied caller.
                context.Result = new ContentResult
                {
                    Content = _stringLocalizer.GetRawString(MessageId.ForbiddenRequestIp)
                };
                context.HttpContext.Response.StatusCode = 403;
            }
        }

        /// <summary>
        /// Returns the IPv4 addresses strictly between the network and broadcast addresses of
        /// ip/bits.
        /// </summary>
        private List<IPAddress> ParseAddress(IPAddress ip, int bits)
        {
            // Builds the prefix mask as a 32-bit value: for bits 24, uint.MaxValue >> 24 is
            // 0x000000FF and its complement is 0xFFFFFF00; bits of 32 or more give all ones.
            var maskInt = bits >= 32 ? -1 : ~(int) (uint.MaxValue >> bits);
            var addr = ip.GetAddressBytes();
            // On a little-endian machine BitConverter yields the mask bytes least significant
            // first, so reversing them puts them in the same network order as addr.
            var mask = Enumerable.Reverse(BitConverter.GetBytes((uint) maskInt)).ToArray();
            var rangeStart = new byte[addr.Length];
            var rangeEnd = new byte[addr.Length];
            for (var i = 0; i < addr.Length; i++)
            {
                rangeStart[i] = (byte) (addr[i] & mask[i]);
                rangeEnd[i] = (byte) (addr[i] | ~(mask[i]));
            }

            // The bytes are reversed back so BitConverter reads the big-endian bounds as numbers
            // that can be counted through.
            Array.Reverse(rangeStart);
            var start = BitConverter.ToUInt32(rangeStart, 0);
            Array.Reverse(rangeEnd);
            var end = BitConverter.ToUInt32(rangeEnd, 0);

            var result = new List<IPAddress>();
            for (var i = (long) start + 1; i < end; i++)
            {
                // HostToNetworkOrder turns the counter back into the byte order that the
                // IPAddress(long) constructor expects.
                var newAddr = new IPAddress((uint) IPAddress.HostToNetworkOrder((int) i));
                result.Add(newAddr);
            }

            return result;
        }
    }
}
