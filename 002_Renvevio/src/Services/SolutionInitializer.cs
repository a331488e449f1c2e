/*
 * Builds a project's control state at startup from the database. It takes the scheduler name of
 * the alphabetically first stored job to make a scheduler name, turns stored settings into login
 * annotations, makes sure a key setting exists, loads the account security strategy, and registers
 * external authentication schemes. Settings and login providers are each read once into memory and
 * then filtered there. On the first run it creates the key setting with Id 1 and moves the blob
 * folder named after the project key to the new key's name.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Options;

namespace Renvevio.Services
{
    public class SolutionInitializer : ISolutionInitializer
    {
        private readonly INameGeneratorFactory _generatorFactory;
        private readonly IDbContextProvider _dbContextProvider;

        public SolutionInitializer(INameGeneratorFactory generatorFactory, IDbContextProvider dbContextProvider)
        {
            _generatorFactory = generatorFactory;
            _dbContextProvider = dbContextProvider;
        }

        public async Task Initialize(RenvevioProject project)
        {
            var dbContext = _dbContextProvider.Context;

            var adapter = _dbContextProvider.GetService<IAppContext>();

            var generator = _generatorFactory.CreateObjectNameGenerator();

            // Ordering by SchedName makes the pick repeatable; with no jobs the value is null and
            // is passed to the generator as it is.
            var scheduler = dbContext.Set<QuartzJobDetail>().OrderBy(e => e.SchedName).Select(e => e.SchedName).FirstOrDefault();

            scheduler = generator.GenerateSchedulerName(scheduler);

            project.Control["invariant.scheduler"] = scheduler;

            // avoid checking for no existence configurations.
            var optionSettings = await dbContext.Set<SettingEntity>()
                 .Where(e => (e.Value != null || e.BinaryValue != null))
                 .Select(e => new SettingEntity { Id = e.Id, Value = e.Value, BinaryValue = e.BinaryValue })
                 .AsNoTracking()
                 .ToListAsync();

            // Only settings holding a Value or BinaryValue were loaded. Setting 10008 needs a
            // non-empty Value to add its annotation, while the next two checks need only a
            // BinaryValue.
            if (optionSettings.Any(e => e.Id == 10008 && !string.IsNullOrEmpty(e.Value)))
            {
                project.Control.SetAnnotation("loginLdap", null);
            }

            if (optionSettings.Any(e => e.Id == 10004 && e.BinaryValue != null))
            {
                project.Control.SetAnnotation("loginWorkWeixin", null);
            }

            if (optionSettings.Any(e => e.Id == 10006 && e.BinaryValue != null))
            {
                project.Control.SetAnnotation("loginDing", null);
            }

            var keyValue = optionSettings.FirstOrDefault(e => e.Id == 1);

            // The key is saved at once, so later runs find Id 1 in the loaded list and skip this
            // block.
            if (keyValue == null)
            {
                var value = Guid.NewGuid().ToString().ToUpper();

                keyValue = new SettingEntity { Id = 1, Value = value };

                dbContext.Add(keyValue); dbContext.SaveChanges();

                var base_directory = Directory.GetCurrentDirectory();

                // Both paths sit in a "blob" folder beside the working directory; the move is
                // skipped when the new folder already exists.
                var old_directory = Path.Combine(base_directory, "..", "blob", project.Key);

                var new_directory = Path.Combine(base_directory, "..", "blob", keyValue.Value);

                if (Directory.Exists(old_directory) && !Directory.Exists(new_directory))
                {
                    Directory.Move(old_directory, new_directory);
                }
            }

            project.Control["invariant.key"] = keyValue.Value;

            // A missing setting, or one of another type, falls back to a new default
            // AccountStrategy.
            var strategy = (await _dbContextProvider.GetService<IConfigurationRepository>()
                .GetSettingAsync(SystemSetting.AccountSecurity)) as AccountStrategy ?? new AccountStrategy();

            project.Control["account.security"] = strategy;

            var providers = await dbContext.Set<LoginProviderEntity>().AsNoTracking().Where(e => !string.IsNullOrEmpty(e.IdentityName)).ToListAsync();

            // Registration is offered only when some provider with Type 0 has Registration set.
            var has_local_reg = providers.Any(e => e.Type == 0 && e.Registration);

            project.Control.SetAnnotation("register", has_local_reg);

            // new external authentication scheme service
            var provider = dbContext.GetService<IExtAuthenticationSchemeProvider>();

            foreach (var entity in providers)
            {
                // A provider is skipped when OptionValue is null or does not convert to a JSON
                // object; it is also skipped when Create returns null.
                if (!string.IsNullOrWhiteSpace(entity.IdentityName) && entity.OptionValue?.BsonToJToken() is JObject config)
                {
                    var scheme = ExtAuthenticationScheme.Create(project.Key, entity.IdentityName, entity.Name, entity.Type);

                    if (scheme != null)
                    {
                        scheme.Enable = entity.State; scheme.Config = config;

                        provider.TryAddScheme(scheme);
                    }
                }
            }

            await Task.CompletedTask;
        }
    }
}
