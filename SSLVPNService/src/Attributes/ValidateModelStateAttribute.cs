/*
 * Action filter that validates the arguments of a controller action against validation attributes
 * placed directly on its parameters. For each parameter it looks up the bound argument by name and
 * runs every ValidationAttribute on it. Each failing attribute adds an error keyed by the
 * parameter name. If the model state ends up invalid, the filter sets a 400 result holding that
 * state, and the action is not run.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace SSLVPNService.Attributes;

[AttributeUsage(AttributeTargets.Method)]
public class ValidateModelStateAttribute : ActionFilterAttribute
{
	public override void OnActionExecuting(ActionExecutingContext context)
	{
		ControllerActionDescriptor controllerActionDescriptor = context.ActionDescriptor as ControllerActionDescriptor;
		if (controllerActionDescriptor != null)
		{
			ParameterInfo[] parameters = controllerActionDescriptor.MethodInfo.GetParameters();
			foreach (ParameterInfo parameterInfo in parameters)
			{
				// A parameter that is missing from ActionArguments is validated as null, so, for
				// example, [Required] on an unbound parameter fails.
				object args = null;
				if (parameterInfo.Name != null)
				{
					context.ActionArguments.TryGetValue(parameterInfo.Name, out args);
				}
				ValidateAttributes(parameterInfo, args, context.ModelState);
			}
		}
		// This checks the whole model state, so binding errors recorded earlier also produce a
		// 400, even when no parameter attribute fails.
		if (!context.ModelState.IsValid)
		{
			context.Result = new BadRequestObjectResult(context.ModelState);
		}
	}

	private static void ValidateAttributes(ParameterInfo parameter, object args, ModelStateDictionary modelState)
	{
		foreach (CustomAttributeData customAttribute in parameter.CustomAttributes)
		{
			// Attributes that are not validation attributes, such as [FromBody], fail the type
			// test and are skipped.
			if (parameter.GetCustomAttribute(customAttribute.AttributeType) is ValidationAttribute validationAttribute && !validationAttribute.IsValid(args))
			{
				if(parameter.Name is not null)
                    modelState.AddModelError(parameter.Name, validationAttribute.FormatErrorMessage(parameter.Name));
			}
		}
	}
}
