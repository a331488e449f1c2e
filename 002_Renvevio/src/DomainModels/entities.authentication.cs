/*
 * ExtAuthenticationScheme is an AuthenticationScheme with an owner id, untyped options, a JSON
 * config, and flags for enabled and deleted. Instances come only from Create, which maps a numeric
 * provider type to a handler type. ListenTo hooks a handler's initialized and destroyed events to
 * keep a live-handler count. When a handler is destroyed after the scheme has been marked Deleted
 * and the count falls below one, that handler's options are released, SchemeDestroyed is raised
 * and Semaphore is disposed. Deleted therefore has to be set before the last handler goes away, or
 * this teardown does not run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;

using Newtonsoft.Json.Linq;
using Renvevio.Interfaces;
using Renvevio.Services;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 外连认证模式
    /// </summary>
    public class ExtAuthenticationScheme : AuthenticationScheme
    {
        /// <summary>
        /// This count is changed only through Interlocked, because handlers can start and stop on
        /// different threads.
        /// </summary>
        private long _handlers = 0;
        /// <summary>
        /// The initial count of 1 lets this act as an async lock. It is disposed during teardown,
        /// so it must not be used afterwards.
        /// </summary>
        public SemaphoreSlim Semaphore { get; } = new SemaphoreSlim(1);

        public delegate void OnSchemeDestroyed(ExtAuthenticationScheme scheme);

        public OnSchemeDestroyed SchemeDestroyed { get; set; }

        public bool Enable { get; set; } = true;

        /// <summary>
        /// The constructor is protected, so outside code has to go through Create.
        /// </summary>
        protected ExtAuthenticationScheme(string sid, string name, string displayName, Type handlerType) 
            : base(name, displayName, handlerType)
        {
            Owner = sid;
        }

        public string Owner { get; }
        public Object Option { get; set; }
        public JObject Config { get; set; }

        public Boolean Deleted { get; set; } = false;

        /// <summary>
        /// This is a plain read, so the value may already be out of date by the time the caller
        /// uses it.
        /// </summary>
        public Int64 Handlers => _handlers;

        private async Task Decrement<TOptions>(ExtAuthenticationHandler<TOptions> handler) where TOptions : AuthenticationSchemeOptions, new()
        {
            // Example: two handlers initialized give a count of 2, and then Deleted is set. The
            // first destroy brings it to 1 and nothing happens. The second brings it to 0 and runs
            // the teardown.
            Interlocked.Decrement(ref _handlers);

            if (this.Deleted && Interlocked.Read(ref _handlers) < 1)
            {
                // Options are released only when the destroyed handler implements
                // IExtAuthenticationHandler. Either way, the event is raised and the semaphore is
                // disposed.
                if (handler is IExtAuthenticationHandler h)
                {
                    await h.ReleaseOptionsAsync();
                }
                // Subscribers run before the semaphore is disposed.
                this.SchemeDestroyed?.Invoke(this);
                // now destroy the semaphore
                this.Semaphore.Dispose();
            }
        }

        /// <summary>
        /// 监听器
        /// </summary>
        public void ListenTo<TOptions>(ExtAuthenticationHandler<TOptions> handler) where TOptions : AuthenticationSchemeOptions, new()
        {
            // Every call adds new subscriptions, so calling ListenTo twice for the same handler
            // counts each of its initializations twice.
            handler.HandlerInitialized += (h) => 
            { 
                Interlocked.Increment(ref _handlers); 
                return Task.CompletedTask;
            };

            // The Decrement task is returned, so whoever raises the event can await the teardown.
            handler.HandlerDestroyed += (h) => Decrement(h);
        }

        /// <summary>
        /// 是否可用
        /// </summary>
        public Boolean Available() => Enable && !Deleted;

        #region factory methods
        /// <summary>
        /// 创建实例
        /// </summary>
        public static ExtAuthenticationScheme Create(string sid, string name, string displayName, int type)
        {
            // Any value other than 1 to 4 gives a null handler type.
            var handlerType = type switch
            {
               1 => typeof(ExtOAuthHandler<Microsoft.AspNetCore.Authentication.OAuth.OAuthOptions>),
               2 => typeof(ExtMicrosoftAccountHandler),
               4 => typeof(ExtOpenIdConnectHandler),
               3 => typeof(ExtWeixinAccountHandler),
               _ => default(Type),
            };
            // An unknown type gives null instead of throwing, so callers must check the result.
            return handlerType == default(Type) 
                ? default(ExtAuthenticationScheme) 
                : new ExtAuthenticationScheme(sid, name, displayName, handlerType);
        }

        /// <summary>
        /// Creates the scheme for a LoginProviderType; the same as the int overload.
        /// </summary>
        public static ExtAuthenticationScheme Create(string sid, string name, string displayName, LoginProviderType type)
            => Create(sid, name, displayName, (int)type);
        #endregion
    }
}
