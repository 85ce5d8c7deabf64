/*
 * Gathers the namespace imports shared by the components in this folder; the class itself renders
 * nothing and Execute does nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Contracts;
using OblaLin.Core.Findings;
using OblaLin.Repository;
using OblaLin.Reports;
using OblaLin.Rules;
using OblaLin.Web;
using OblaLin.Web.Components;
using OblaLin.Web.Components.Layout;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
