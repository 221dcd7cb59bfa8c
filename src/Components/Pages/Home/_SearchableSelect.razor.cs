/*
 * Works as a combo box. Typing into a text input filters Options by label, and clicking an option
 * sets Value and raises ValueChanged for two-way binding. Three private fields drive it: isOpen,
 * filterQuery (what the menu is filtered by) and searchText (what the input shows). While closed,
 * the input shows the label of the selected value, refreshed on each parameter update and on blur.
 * While open, it shows what the user typed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElriRia.SensorTerminal.Components.Pages.Home;

public class _SearchableSelect : ComponentBase
{
    /// <summary>
    /// Matched against option Values with ordinal string equality.
    /// </summary>
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public List<SelectOption> Options { get; set; } = new();
    [Parameter] public string Placeholder { get; set; } = "Select option";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    private bool isOpen = false;
    /// <summary>
    /// Kept apart from searchText so clicking the input can show the full list while the input
    /// still displays the current label.
    /// </summary>
    private string filterQuery = "";
    private string searchText = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "searchable-select-container " + (isOpen ? "open" : ""));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "searchable-select-input-wrap");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "text");
        builder.AddAttribute(6, "class", "searchable-select-input");
        builder.AddAttribute(7, "placeholder", Placeholder);
        builder.AddAttribute(8, "value", searchText);
        builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchChanged));
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnInputClick));
        builder.AddAttribute(11, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
        builder.CloseElement();
        builder.AddMarkupContent(12, "<span class=\"material-symbols-outlined searchable-select-arrow\">expand_more</span>");
        builder.CloseElement();

        if (isOpen)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "searchable-select-menu");
            // Cancelling mousedown inside the menu keeps focus in the input, so clicking an option
            // does not blur it first.
            builder.AddEventPreventDefaultAttribute(15, "onmousedown", true);
            if (filteredOptions.Count == 0)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "searchable-select-empty");
                builder.AddContent(18, $"No options match \"{filterQuery}\"");
                builder.CloseElement();
            }
            else
            {
                foreach (var opt in filteredOptions)
                {
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "searchable-select-item " + (opt.Value == Value ? "selected" : ""));
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOptionClick(opt)));
                    builder.AddContent(22, opt.Label);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Only synced while closed, so a parent re-render during typing does not overwrite what
        // the user has entered.
        if (!isOpen)
        {
            searchText = GetSelectedLabel();
        }
    }

    private string GetSelectedLabel()
    {
        // Falls back to the raw value when no option matches. Value "x9" with no such option shows
        // "x9", and an empty Value shows an empty box.
        return Options.FirstOrDefault(o => o.Value == Value)?.Label ?? Value;
    }

    private List<SelectOption> filteredOptions
    {
        get
        {
            // A whitespace-only query counts as no filter, and matching is case-insensitive, so
            // "tem" finds "Temperature".
            if (!string.IsNullOrWhiteSpace(filterQuery))
            {
                return Options.Where(o => o.Label.Contains(filterQuery, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return Options;
        }
    }

    private void OnInputClick()
    {
        isOpen = true;
        filterQuery = "";
    }

    private void OnSearchChanged(ChangeEventArgs e)
    {
        isOpen = true;
        filterQuery = e.Value?.ToString() ?? "";
        searchText = filterQuery;
    }

    private async Task OnOptionClick(SelectOption opt)
    {
        // Value is set locally so the highlight and label are right before the parent passes the
        // new value back in.
        Value = opt.Value;
        searchText = opt.Label;
        isOpen = false;
        filterQuery = "";
        await ValueChanged.InvokeAsync(Value);
    }

    private async Task OnBlur()
    {
        // Delay to allow the click event on the option to fire first
        await Task.Delay(150);
        isOpen = false;
        searchText = GetSelectedLabel();
    }

    /// <summary>
    /// As a record it compares by value, with Value as the stored key and Label as the displayed
    /// text.
    /// </summary>
    public record SelectOption(string Value, string Label);
}
