/*
 * Checks a password against the account security strategy read from the current connection,
 * falling back to a default strategy when none is stored. If the strategy is inactive, it returns
 * no errors. Otherwise it may first disable the user entity for failed logins, then runs each
 * enabled rule and collects one localized message for each rule that fails. An empty result means
 * the password passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Options;

namespace Renvevio.Services {
	public class PasswordValidator : IPasswordValidator {
		private readonly IStringLocalizer _localizer;
		private readonly ICurrentDbConnection _connection;

		public PasswordValidator(IStringLocalizer localizer, ICurrentDbConnection connection) {
			_localizer = localizer;
			_connection = connection;
		}

		public async Task<IReadOnlyCollection<string>> ValidateAsync(UserEntity entity, string password) {
			if (password is null)
				throw new ArgumentNullException(nameof(password));
			await Task.CompletedTask;
			var errors = new List<string>();
			// 密码安全策略
			var v = _connection["account.security"] as AccountStrategy ?? new AccountStrategy();

			// 停用密码验证
			if (!v.Active) {
				return errors;
			}

			// 启用账户锁定，且登录失败超过限制次数，则锁定账户
			if (v.Account.Lockthreshold > 0 && entity.AccessFailedCount >= v.Account.Lockthreshold) {
				entity.State = false;
			}

			// 密码强度控制
			var options = v.Password;

			// 长度要求
			if (options.RequiredLength > 0) {
				// With a required length of 8, "abc123" (length 6) adds the length message.
				if (string.IsNullOrEmpty(password) || password.Length < options.RequiredLength) {
					errors.Add(_localizer.GetRawString(LoggingEvents.InvalidPasswordLength, options.RequiredLength));
				}
			}

			// 包含字符种类要求
			if (options.RequireNonAlphanumeric && password.All(IsLetterOrDigit)) {
				errors.Add(_localizer.GetRawString(LoggingEvents.InvalidPasswordNonAlphanumeric));
			}

			if (options.RequireDigit && !password.Any(IsDigit)) {
				errors.Add(_localizer.GetRawString(LoggingEvents.InvalidPasswordDigit));
			}

			if (options.RequireLowercase && !password.Any(isLower)) {
				errors.Add(_localizer.GetRawString(LoggingEvents.InvalidPasswordLowercase));
			}

			if (options.RequireUppercase && !password.Any(isUpper)) {
				errors.Add(_localizer.GetRawString(LoggingEvents.InvalidPasswordUppercase));
			}

			// Example: "aabb" has 2 distinct characters, so a requirement of 3 adds the message.
			if (options.RequiredUniqueChars >= 1 && password.Distinct().Count() < options.RequiredUniqueChars) {
				errors.Add(_localizer.GetRawString(LoggingEvents.InvalidPasswordUniqueChars, options.RequiredUniqueChars));
			}

			// If PasswordLastChanged is null, the lifted comparison is false, so no expiry message
			// is added.
			if (options.MaximumPeriod > 0 && entity.PasswordLastChanged?.AddDays(options.MaximumPeriod) < DateTimeOffset.UtcNow) {
				errors.Add(_localizer.GetRawString(LoggingEvents.InvalidPasswordMaxPeriod));
			}

			return errors;
		}

		private static bool IsDigit(char c) => c >= '0' && c <= '9';

		private static bool isLower(char c) => c >= 'a' && c <= 'z';

		private static bool isUpper(char c) => c >= 'A' && c <= 'Z';

		private static bool IsLetterOrDigit(char c) => isUpper(c) || isLower(c) || IsDigit(c);
	}
}
