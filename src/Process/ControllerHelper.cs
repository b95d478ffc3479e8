/*
 * Flattens every error in a model-state dictionary into one HTML unordered-list string, with one
 * list item per error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;


namespace BLL.Process
{
    
    public class ControllerHelper
    {
        public static string GetModelSatateErrorString(IDictionary<string, ModelState> ModelState)
        {
            IEnumerable<ModelError> allErrors = ModelState.Keys.SelectMany(key => ModelState[key].Errors);

            String exceptionMessage = "<ul>";
            foreach (var error in allErrors)
                exceptionMessage += "<li>" + WebUtility.HtmlEncode(error.ErrorMessage) + "</li>" + Environment.NewLine;
            exceptionMessage += "</ul>";
            return exceptionMessage;
        }
    }
}
