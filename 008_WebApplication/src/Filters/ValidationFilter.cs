using System.Threading.Tasks;
using FluentValidation;
using Microsoft.AspNetCore.Mvc.Filters;

namespace WebApplication.Filters
{
    /// <summary>
    /// Runs the registered validator of each bound action argument and adds its failures to the
    /// model state, before [ApiController] answers an invalid model with 400 (its filter has order
    /// -2000), so ModelState.IsValid in the actions includes the ResourcesValidation rules.
    /// </summary>
    public class ValidationFilter : IAsyncActionFilter, IOrderedFilter
    {
        public int Order => -3000;

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            foreach (var argument in context.ActionArguments.Values)
            {
                if (argument == null)
                {
                    continue;
                }

                var validatorType = typeof(IValidator<>).MakeGenericType(argument.GetType());
                if (context.HttpContext.RequestServices.GetService(validatorType) is IValidator validator)
                {
                    var result = await validator.ValidateAsync(new ValidationContext<object>(argument));
                    foreach (var failure in result.Errors)
                    {
                        context.ModelState.AddModelError(failure.PropertyName, failure.ErrorMessage);
                    }
                }
            }

            await next();
        }
    }
}
