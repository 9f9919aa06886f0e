/*
 * Checks that the Excel add-in starts under the host and that its ribbon XML and ribbon class fit
 * together. The first test opens the pane from the ribbon, exchanges a PING with the page and
 * closes the document. The second parses the ribbon XML and looks up each callback attribute's
 * method on GalriMexRibbon by reflection. It compares that method's signature with the Callbacks
 * table, then checks the other way that every public ribbon callback is bound by some attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using GalriMex.Excel.VSTO;
using GalriMex.Excel.VSTO.Ribbon;
using GalriMex.Tests.Shared;
using Microsoft.Office.Core;
using Xunit;

namespace GalriMex.Tests.Excel
{
    public class ExcelStartTests : SharedTestBase
    {
        /// <summary>Return type and parameters Office calls each ribbon XML callback attribute with.</summary>
        private static readonly Dictionary<string, (Type Returns, Type[] Parameters)> Callbacks = new Dictionary<string, (Type, Type[])>
        {
            // Keys are ribbon XML attribute names; attributes not listed here are not checked, and
            // the parameters for an onAction on a command element are replaced in the loop below.
            ["onLoad"] = (typeof(void), new[] { typeof(IRibbonUI) }),
            ["loadImage"] = (typeof(object), new[] { typeof(string) }),
            ["onAction"] = (typeof(void), new[] { typeof(IRibbonControl) }),
            ["getEnabled"] = (typeof(bool), new[] { typeof(IRibbonControl) }),
            ["getVisible"] = (typeof(bool), new[] { typeof(IRibbonControl) }),
            ["getLabel"] = (typeof(string), new[] { typeof(IRibbonControl) }),
            ["getImage"] = (typeof(object), new[] { typeof(IRibbonControl) }),
        };

        [Fact]
        public void StartedAddIn_OpensPaneFromRibbon_AndAnswersPingFromThePage()
        {
            using (var excel = new HostSession("excel"))
            {
                Assert.IsType<ThisAddIn>(excel.App.AddIn);
                excel.Command("ribbon OnOpenGalriMexClick");
                // The pane opens 475 wide with the archive route in its url.
                Assert.Contains(excel.Command("state"), l => l.StartsWith("pane CyreZo | visible=True | width=475 | url=") && l.Contains("route=archive"));

                // The message id lets Page pick this answer out of the host's page< lines.
                var reply = excel.Page("{\"id\":\"1\",\"action\":\"PING\"}");

                Assert.True((bool)reply["success"]);
                Assert.True((bool)reply["data"]["alive"]);

                // Closing the document takes its pane away with it.
                excel.Command("close");
                Assert.DoesNotContain(excel.Command("state"), l => l.StartsWith("pane "));
            }
        }

        [Fact]
        public void RibbonXml_BindsEveryPublicCallback_ToAMethodOfFittingSignature()
        {
            using (var excel = new HostSession("excel"))
            {
                GalriMexRibbon ribbon = ((ThisAddIn)excel.App.AddIn).Ribbon;
                // GetCustomUI returns the ribbon XML for the given ribbon id; XDocument.Parse
                // throws on XML that is not well-formed, failing the test.
                XDocument xml = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
                var bound = new HashSet<string>();

                // Descendants walks elements at every depth, so callbacks on nested controls are
                // checked too.
                foreach (XElement element in xml.Descendants())
                {
                    foreach (XAttribute attribute in element.Attributes().Where(a => Callbacks.ContainsKey(a.Name.LocalName)))
                    {
                        var (returns, parameters) = Callbacks[attribute.Name.LocalName];
                        // A repurposed built-in command's onAction also gets cancelDefault.
                        if (element.Name.LocalName == "command") parameters = new[] { typeof(IRibbonControl), typeof(bool).MakeByRefType() };
                        // GetMethod by name alone finds only public methods and throws
                        // AmbiguousMatchException for an overloaded name, so each callback name
                        // must be one public method.
                        MethodInfo method = typeof(GalriMexRibbon).GetMethod(attribute.Value);
                        Assert.True(method != null, attribute.Value + " is not a method of GalriMexRibbon");
                        Assert.Equal(returns, method.ReturnType);
                        // A ref bool parameter reports the by-ref type, which is why the command
                        // case builds it with MakeByRefType.
                        Assert.Equal(parameters, method.GetParameters().Select(p => p.ParameterType));
                        // bound holds names, so a method named by several attributes counts once.
                        bound.Add(attribute.Value);
                    }
                }

                // Candidates are the public instance methods GalriMexRibbon itself declares whose
                // first parameter is an IRibbonControl, plus OnRibbonLoad and OnLoadImage, which
                // take other parameters.
                var callbacks = typeof(GalriMexRibbon).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(m => m.GetParameters().FirstOrDefault()?.ParameterType == typeof(IRibbonControl) || m.Name == nameof(GalriMexRibbon.OnRibbonLoad) || m.Name == nameof(GalriMexRibbon.OnLoadImage));
                // Except leaves the candidates that no attribute names; a new getLabel handler
                // left out of the XML, for example, would show up here by name.
                Assert.Empty(callbacks.Select(m => m.Name).Except(bound));
            }
        }
    }
}
