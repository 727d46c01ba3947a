/*
 * Page model whose empty GET handler lets the page render unchanged.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace RadZen.DCMQ.App.Pages;

public class _HostModel : PageModel
{
    public void OnGet()
    {

    }
}
