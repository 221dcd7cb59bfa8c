/*
 * Renders a sensor's notes tab as a conversation-style list with an add/edit modal, and sends
 * changes through SensorService. LoadNotes fetches notes into the notes list when the component
 * initializes and again each time parameters are set, and the list is drawn newest first. Each row
 * is marked as the current user's or someone else's by comparing its CreatedBy with the name from
 * ResolveAuthor. The Add and Edit buttons fill the shared form fields and open the modal. SaveNote
 * then chooses update or add from isEditMode and editingNoteId, reloads on success and shows the
 * service's message otherwise, while deletion removes the note locally once the service reports
 * success.
 */
using ElriRia.SensorTerminal.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElriRia.SensorTerminal.Components.Pages.SensorDetail;

/// <summary>
/// The markup is built by hand in BuildRenderTree, and all state lives in private fields that the
/// event handlers change. Blazor re-renders after each handler, and SaveNote and HandleDeleteNote
/// also call StateHasChanged themselves.
/// </summary>
public class _SensorNotesTab : ComponentBase
{
    /// <summary>
    /// Every element gets this attribute, including the ones inside the literal markup strings, so
    /// the component's scoped styles match them. A new element without it would render unstyled by
    /// those rules.
    /// </summary>
    private const string Scope = "b-ojctsnezyz";

    [Inject]
    private ElriRia.SensorTerminal.Services.TerminalDeviceService TerminalService { get; set; } = default!;

    [Inject]
    private ElriRia.SensorTerminal.Services.AuthService AuthService { get; set; } = default!;

    /// <summary>
    /// When this is Guid.Empty, LoadNotes returns at once, so no notes are fetched and the loading
    /// state stays on screen.
    /// </summary>
    [Parameter]
    public Guid SensorId { get; set; }

    [Inject]
    private ElriRia.SensorTerminal.Services.SensorService SensorService { get; set; } = default!;

    /// <summary>
    /// Shown in the header description and in the add-note subtitle. It is not sent to the service.
    /// </summary>
    [Parameter]
    public string SensorName { get; set; } = "Sensor";

    /// <summary>
    /// The list is kept in the order the service returns it. Newest-first ordering is applied only
    /// while rendering. HandleDeleteNote edits this list in place, and LoadNotes replaces it.
    /// </summary>
    private List<SensorNoteModel> notes = new();
    /// <summary>
    /// Starts true so the first render shows the loading state instead of the empty-state card
    /// before any fetch has finished.
    /// </summary>
    private bool isLoading = true;

    private bool showModal = false;
    /// <summary>
    /// Together with editingNoteId, this decides whether SaveNote updates or adds. It also switches
    /// the modal's icon, title, subtitle and save-button text.
    /// </summary>
    private bool isEditMode = false;
    /// <summary>
    /// Holds the Id of the note being edited. OpenAddNoteModal sets it to null, so an add never
    /// targets an existing note.
    /// </summary>
    private Guid? editingNoteId = null;

    /// <summary>
    /// inputTitle and inputDetail are two-way bound to the form's input and textarea, and each
    /// keystroke writes to them. CloseModal leaves them as they are, and the next Open method
    /// resets them.
    /// </summary>
    private string inputTitle = string.Empty;
    private string inputDetail = string.Empty;
    /// <summary>
    /// Set by ResolveAuthor on init and whenever the modal opens. It is sent as the author to the
    /// service, shown in the form, and used for the initials on the current user's avatars.
    /// </summary>
    private string authorName = string.Empty;
    /// <summary>
    /// The alert box in the form shows only when this is non-blank. It holds validation text, a
    /// service message or an exception message.
    /// </summary>
    private string errorMessage = string.Empty;
    /// <summary>
    /// While true, both footer buttons are disabled and the save button shows a spinner. The
    /// backdrop and close icon stay active.
    /// </summary>
    private bool isSaving = false;

    /// <summary>
    /// Each builder call carries a fixed sequence number that the renderer uses to diff one render
    /// against the next. The numbers must stay constant and unique per call site, so keep existing
    /// ones when adding or moving markup. Open and Close calls must pair up, or the tree is
    /// malformed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sensor-notes-container");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sensor-notes-header");
        builder.AddAttribute(5, Scope);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "notes-header-left");
        builder.AddAttribute(8, Scope);
        builder.AddMarkupContent(9, "<div class=\"notes-header-icon-box\" b-ojctsnezyz><span class=\"material-symbols-outlined\" b-ojctsnezyz>edit_note</span></div>\r\n            ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, Scope);
        builder.AddMarkupContent(12, "<h3 class=\"notes-header-title\" b-ojctsnezyz>Sensor Notes</h3>\r\n                ");
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "notes-header-desc");
        builder.AddAttribute(15, Scope);
        builder.AddContent(16, "Record inspection logs, battery replacements, or observations for ");
        builder.AddContent(17, SensorName);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n\r\n        ");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "touch-btn btn-primary add-note-trigger-btn");
        // Both this button and the one on the empty-state card call OpenAddNoteModal, so the modal
        // always opens with a cleared form.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddNoteModal));
        builder.AddAttribute(23, Scope);
        builder.AddMarkupContent(24, "<span class=\"material-symbols-outlined text-sm\" b-ojctsnezyz>add</span>\r\n            ");
        builder.AddMarkupContent(25, "<span b-ojctsnezyz>Add Note</span>");
        builder.CloseElement();
        builder.CloseElement();

        // Three exclusive states: loading, no notes, or the list. Because isLoading is checked
        // first, an empty list never shows the empty card while a fetch is running.
        if (isLoading)
        {
            builder.AddMarkupContent(26, "<div class=\"notes-loading-state\" b-ojctsnezyz><span class=\"material-symbols-outlined spin-icon\" b-ojctsnezyz>sync</span>\r\n            <span b-ojctsnezyz>Loading notes...</span></div>");
        }
        else if (notes.Count == 0)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "notes-empty-card");
            builder.AddAttribute(29, Scope);
            builder.AddMarkupContent(30, "<div class=\"notes-empty-icon-box\" b-ojctsnezyz><span class=\"material-symbols-outlined\" b-ojctsnezyz>event_note</span></div>\r\n            ");
            builder.AddMarkupContent(31, "<h4 class=\"notes-empty-title\" b-ojctsnezyz>No notes recorded yet</h4>\r\n            ");
            builder.AddMarkupContent(32, "<p class=\"notes-empty-desc\" b-ojctsnezyz>There are no operational notes for this sensor. Click \"+ Add Note\" to create the first record.</p>\r\n            ");
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "class", "touch-btn btn-primary");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddNoteModal));
            builder.AddAttribute(37, Scope);
            builder.AddMarkupContent(38, "<span class=\"material-symbols-outlined text-sm\" b-ojctsnezyz>add</span>\r\n                ");
            builder.AddMarkupContent(39, "<span b-ojctsnezyz>Create First Note</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "notes-list-stream");
            builder.AddAttribute(42, Scope);

            // The loop reuses the same sequence numbers for every row and sets no key, so rows are
            // matched by position when diffing. A note with a later CreatedDate comes first.
            foreach (var note in notes.OrderByDescending(n => n.CreatedDate))
            {
                // This decides the row layout. Others' rows put the avatar before the callout
                // card, and the user's own rows put it after, with different CSS classes on the
                // row and the card.
                bool isMine = IsMyNote(note);
                // A blank CreatedBy is shown as "Operator". IsMyNote treats such a note as the
                // current user's, so this fallback text appears only where that note is rendered
                // as someone else's.
                string displayAuthor = string.IsNullOrWhiteSpace(note.CreatedBy) ? "Operator" : note.CreatedBy;

                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "note-row " + (isMine ? "note-row-mine" : "note-row-other"));
                builder.AddAttribute(45, Scope);

                if (!isMine)
                {
                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "note-author-avatar-box");
                    // The tooltip uses the raw CreatedBy, not displayAuthor.
                    builder.AddAttribute(48, "title", note.CreatedBy);
                    builder.AddAttribute(49, Scope);
                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "note-author-avatar avatar-other");
                    builder.AddAttribute(52, Scope);
                    // For example, a CreatedBy of "field tech" shows "FT".
                    builder.AddContent(53, GetInitials(note.CreatedBy));
                    builder.CloseElement();
                    builder.AddMarkupContent(54, "\r\n                            ");
                    builder.OpenElement(55, "span");
                    builder.AddAttribute(56, "class", "avatar-author-name truncate");
                    builder.AddAttribute(57, Scope);
                    builder.AddContent(58, displayAuthor);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "note-callout-card " + (isMine ? "callout-mine" : "callout-other"));
                builder.AddAttribute(61, Scope);

                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "note-card-header");
                builder.AddAttribute(64, Scope);
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "note-title-group");
                builder.AddAttribute(67, Scope);
                builder.AddMarkupContent(68, "<span class=\"material-symbols-outlined note-bullet-icon\" b-ojctsnezyz>description</span>\r\n                                ");
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "note-card-title");
                builder.AddAttribute(71, Scope);
                builder.AddContent(72, note.Title);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(73, "\r\n                            ");
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "note-time-badge");
                builder.AddAttribute(76, "title", note.FormattedDate);
                builder.AddAttribute(77, Scope);
                builder.AddMarkupContent(78, "<span class=\"material-symbols-outlined text-xs\" b-ojctsnezyz>schedule</span>\r\n                                ");
                builder.OpenElement(79, "span");
                builder.AddAttribute(80, Scope);
                builder.AddContent(81, note.TimeAgoText);
                builder.CloseElement();
                builder.AddMarkupContent(82, "\r\n                                ");
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "note-time-full");
                builder.AddAttribute(85, Scope);
                builder.AddContent(86, "(");
                builder.AddContent(87, note.FormattedDate);
                builder.AddContent(88, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // A blank or whitespace Detail leaves out the detail block entirely, so the card
                // shows only the header and footer.
                if (!string.IsNullOrWhiteSpace(note.Detail))
                {
                    builder.OpenElement(89, "div");
                    builder.AddAttribute(90, "class", "note-card-detail");
                    builder.AddAttribute(91, Scope);
                    builder.AddContent(92, note.Detail);
                    builder.CloseElement();
                }

                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "note-card-footer");
                builder.AddAttribute(95, Scope);
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "note-author-pill");
                builder.AddAttribute(98, Scope);
                builder.AddMarkupContent(99, "<span class=\"material-symbols-outlined text-xs\" b-ojctsnezyz>person</span>\r\n                                ");
                builder.OpenElement(100, "span");
                builder.AddAttribute(101, Scope);
                builder.AddContent(102, "Recorded by: ");
                builder.OpenElement(103, "strong");
                builder.AddAttribute(104, Scope);
                builder.AddContent(105, isMine ? "You" : displayAuthor);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The Edit and Delete buttons render only when CanModifyNote allows it. Hiding
                // them is the only check here, because the handlers themselves do not check
                // permission.
                if (CanModifyNote(note))
                {
                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "class", "note-actions-group");
                    builder.AddAttribute(108, Scope);
                    builder.OpenElement(109, "button");
                    builder.AddAttribute(110, "type", "button");
                    builder.AddAttribute(111, "class", "note-edit-btn");
                    // The lambda captures this iteration's note, so each row's button edits its
                    // own note. The same holds for the delete button's note.Id.
                    builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditNoteModal(note)));
                    builder.AddAttribute(113, "title", "Edit this note");
                    builder.AddAttribute(114, Scope);
                    builder.AddMarkupContent(115, "<span class=\"material-symbols-outlined text-sm\" b-ojctsnezyz>edit</span>\r\n                                        ");
                    builder.AddMarkupContent(116, "<span b-ojctsnezyz>Edit</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(117, "\r\n                                    ");
                    builder.OpenElement(118, "button");
                    builder.AddAttribute(119, "type", "button");
                    builder.AddAttribute(120, "class", "note-delete-btn");
                    builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleDeleteNote(note.Id)));
                    builder.AddAttribute(122, "title", "Delete this note");
                    builder.AddAttribute(123, Scope);
                    builder.AddMarkupContent(124, "<span class=\"material-symbols-outlined text-sm\" b-ojctsnezyz>delete</span>\r\n                                        ");
                    builder.AddMarkupContent(125, "<span b-ojctsnezyz>Delete</span>");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();

                // Initials for the user's own avatar come from authorName, not from the note, so
                // every row of theirs shows the same initials.
                if (isMine)
                {
                    builder.OpenElement(126, "div");
                    builder.AddAttribute(127, "class", "note-author-avatar-box");
                    builder.AddAttribute(128, "title", "You (" + note.CreatedBy + ")");
                    builder.AddAttribute(129, Scope);
                    builder.OpenElement(130, "div");
                    builder.AddAttribute(131, "class", "note-author-avatar avatar-mine");
                    builder.AddAttribute(132, Scope);
                    builder.AddContent(133, GetInitials(authorName));
                    builder.CloseElement();
                    builder.AddMarkupContent(134, "\r\n                            ");
                    builder.AddMarkupContent(135, "<span class=\"avatar-author-name truncate text-primary-mine\" b-ojctsnezyz>You</span>");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The modal is rendered only while showModal is true. Closing it removes the whole form
        // from the tree, but the input fields keep their values.
        if (showModal)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "settings-modal-backdrop");
            // Clicking the backdrop closes the modal.
            builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(139, Scope);
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "settings-modal-dialog note-modal-dialog");
            // Stops clicks inside the dialog from reaching the backdrop's onclick. Without it, any
            // click in the form would close the modal.
            builder.AddEventStopPropagationAttribute(142, "onclick", true);
            builder.AddAttribute(143, Scope);

            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "settings-modal-header");
            builder.AddAttribute(146, Scope);
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "settings-title-group");
            builder.AddAttribute(149, Scope);
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "settings-header-icon-box");
            builder.AddAttribute(152, Scope);
            builder.OpenElement(153, "span");
            builder.AddAttribute(154, "class", "material-symbols-outlined");
            builder.AddAttribute(155, Scope);
            builder.AddContent(156, isEditMode ? "edit" : "edit_note");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(157, "\r\n                        ");
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, Scope);
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "settings-modal-title");
            builder.AddAttribute(162, Scope);
            builder.AddContent(163, isEditMode ? "Edit Sensor Note" : "New Sensor Note");
            builder.CloseElement();
            builder.AddMarkupContent(164, "\r\n                            ");
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "settings-modal-subtitle");
            builder.AddAttribute(167, Scope);
            builder.AddContent(168, isEditMode ? "Modify note information" : "Add observation or maintenance log for " + SensorName);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(169, "\r\n                    ");
            builder.OpenElement(170, "button");
            builder.AddAttribute(171, "type", "button");
            builder.AddAttribute(172, "class", "icon-only-btn settings-close-btn");
            builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(174, Scope);
            builder.AddMarkupContent(175, "<span class=\"material-symbols-outlined\" b-ojctsnezyz>close</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(176, "\r\n\r\n                \r\n                ");

            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "note-form-body");
            builder.AddAttribute(179, Scope);

            // Blank or whitespace errorMessage hides the alert. Each Open method clears it so an
            // old error does not carry over.
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                builder.OpenElement(180, "div");
                builder.AddAttribute(181, "class", "note-form-alert");
                builder.AddAttribute(182, Scope);
                builder.AddMarkupContent(183, "<span class=\"material-symbols-outlined text-sm\" b-ojctsnezyz>error</span>\r\n                            ");
                builder.OpenElement(184, "span");
                builder.AddAttribute(185, Scope);
                builder.AddContent(186, errorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(187, "div");
            builder.AddAttribute(188, "class", "note-form-group");
            builder.AddAttribute(189, Scope);
            builder.AddMarkupContent(190, "<label class=\"note-form-label\" b-ojctsnezyz>Title / Subject <span class=\"text-rose-500\" b-ojctsnezyz>*</span></label>\r\n                        ");
            builder.OpenElement(191, "input");
            builder.AddAttribute(192, "type", "text");
            builder.AddAttribute(193, "class", "note-form-input");
            builder.AddAttribute(194, "placeholder", "e.g. Battery replaced, Temperature calibrated...");
            builder.AddAttribute(195, "autofocus");
            // BindConverter.FormatValue renders the current field value, and the binder on the
            // next line writes each input event back into inputTitle. Together they form a two-way
            // binding that updates per keystroke, not on change.
            builder.AddAttribute(196, "value", BindConverter.FormatValue(inputTitle));
            builder.AddAttribute(197, "oninput", EventCallback.Factory.CreateBinder(this, value => inputTitle = value, inputTitle));
            // Tells the renderer that the preceding event handler updates the value attribute, so
            // the browser's typed value is not overwritten by a stale render.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(198, Scope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(199, "\r\n\r\n                    \r\n                    ");

            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "note-form-group");
            builder.AddAttribute(202, Scope);
            builder.AddMarkupContent(203, "<label class=\"note-form-label\" b-ojctsnezyz>Details / Description</label>\r\n                        ");
            builder.OpenElement(204, "textarea");
            builder.AddAttribute(205, "class", "note-form-textarea");
            builder.AddAttribute(206, "rows", "4");
            builder.AddAttribute(207, "placeholder", "Enter detailed notes or observations...");
            builder.AddAttribute(208, "value", BindConverter.FormatValue(inputDetail));
            builder.AddAttribute(209, "oninput", EventCallback.Factory.CreateBinder(this, value => inputDetail = value, inputDetail));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(210, Scope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(211, "\r\n\r\n                    \r\n                    ");

            builder.OpenElement(212, "div");
            builder.AddAttribute(213, "class", "note-author-info-box");
            builder.AddAttribute(214, Scope);
            builder.AddMarkupContent(215, "<span class=\"material-symbols-outlined text-xs\" b-ojctsnezyz>badge</span>\r\n                        ");
            builder.OpenElement(216, "span");
            builder.AddAttribute(217, Scope);
            builder.AddContent(218, "Author: ");
            builder.OpenElement(219, "strong");
            builder.AddAttribute(220, Scope);
            builder.AddContent(221, string.IsNullOrWhiteSpace(authorName) ? "Operator" : authorName);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(222, "\r\n\r\n                \r\n                ");

            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "note-modal-footer");
            builder.AddAttribute(225, Scope);
            builder.OpenElement(226, "button");
            builder.AddAttribute(227, "type", "button");
            builder.AddAttribute(228, "class", "touch-btn btn-secondary");
            builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(230, "disabled", isSaving);
            builder.AddAttribute(231, Scope);
            builder.AddMarkupContent(232, "\r\n                        Cancel\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(233, "\r\n                    ");
            builder.OpenElement(234, "button");
            builder.AddAttribute(235, "type", "button");
            builder.AddAttribute(236, "class", "touch-btn btn-primary");
            builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNote));
            builder.AddAttribute(238, "disabled", isSaving);
            builder.AddAttribute(239, Scope);
            // The button's content switches while SaveNote runs. The StateHasChanged call before
            // its await makes the spinner visible before the service call.
            if (isSaving)
            {
                builder.AddMarkupContent(240, "<span class=\"material-symbols-outlined spin-icon text-sm\" b-ojctsnezyz>sync</span>\r\n                            ");
                builder.AddMarkupContent(241, "<span b-ojctsnezyz>Saving...</span>");
            }
            else
            {
                builder.AddMarkupContent(242, "<span class=\"material-symbols-outlined text-sm\" b-ojctsnezyz>check</span>\r\n                            ");
                builder.OpenElement(243, "span");
                builder.AddAttribute(244, Scope);
                builder.AddContent(245, isEditMode ? "Update Note" : "Save Note");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Resolves the author before the first load so the first render of rows has a name to compare
    /// against. Blazor then also calls OnParametersSetAsync, so the first display fetches notes
    /// twice.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        authorName = ResolveAuthor();
        await LoadNotes();
    }

    /// <summary>
    /// Runs after init and whenever the parent passes parameters again, for example a different
    /// SensorId. The tab then reloads for the new sensor.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadNotes();
    }

    /// <summary>
    /// Falls back in order: the logged-in username, then the terminal's EnterpriseName, then
    /// "Operator". A blank or whitespace value at any step counts as missing.
    /// </summary>
    private string ResolveAuthor()
    {
        if (string.IsNullOrWhiteSpace(AuthService.Username))
        {
            return string.IsNullOrWhiteSpace(TerminalService.EnterpriseName) ? "Operator" : TerminalService.EnterpriseName;
        }
        return AuthService.Username;
    }

    /// <summary>
    /// A note with a blank CreatedBy counts as the current user's. Otherwise names are compared
    /// case-insensitively, so "OPERATOR" matches "operator". ResolveAuthor is called again for each
    /// note on each render instead of reading authorName.
    /// </summary>
    private bool IsMyNote(SensorNoteModel note)
    {
        if (string.IsNullOrWhiteSpace(note.CreatedBy)) return true;
        string currentUser = ResolveAuthor();
        return string.Equals(note.CreatedBy, currentUser, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allows changes when CreatedBy is blank, when the current name matches the creator ignoring
    /// case, or when the current name is exactly "Admin" or "SuperAdmin" in any letter case. The
    /// role is inferred only from that name string.
    /// </summary>
    private bool CanModifyNote(SensorNoteModel note)
    {
        if (string.IsNullOrWhiteSpace(note.CreatedBy)) return true;
        string currentUser = ResolveAuthor();
        return string.Equals(note.CreatedBy, currentUser, StringComparison.OrdinalIgnoreCase) || 
               string.Equals(currentUser, "Admin", StringComparison.OrdinalIgnoreCase) || 
               string.Equals(currentUser, "SuperAdmin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or blank input gives "OP".
    /// </summary>
    private static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "OP";
        // Splitting on single spaces and dropping empty entries means runs of spaces do not create
        // empty parts. For "north  gate", parts is ["north", "gate"].
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
        {
            // The first letters of the first two words, upper-cased. A third word is ignored, so
            // "north gate two" gives "NG".
            return $"{parts[0][0]}{parts[1][0]}".ToUpper();
        }
        // A single word gives its first two characters upper-cased, such as "sensor" to "SE". A
        // one-character name is returned upper-cased as is.
        return name.Length >= 2 ? name.Substring(0, 2).ToUpper() : name.ToUpper();
    }

    private async Task LoadNotes()
    {
        // Returns before touching isLoading, so a component without a sensor keeps showing the
        // loading state.
        if (SensorId == Guid.Empty) return;
        isLoading = true;
        // Replaces the whole list. If the service throws, isLoading is not reset and the exception
        // goes to the lifecycle method or handler that called this.
        notes = await SensorService.GetSensorNotesAsync(SensorId);
        isLoading = false;
    }

    /// <summary>
    /// Clears the form and the edit target so SaveNote takes the add branch. The author is resolved
    /// again in case the user changed since init.
    /// </summary>
    private void OpenAddNoteModal()
    {
        isEditMode = false;
        editingNoteId = null;
        inputTitle = string.Empty;
        inputDetail = string.Empty;
        authorName = ResolveAuthor();
        errorMessage = string.Empty;
        showModal = true;
    }

    /// <summary>
    /// Preloads the form with the note's current Title and Detail and records its Id. SaveNote
    /// sends the edited values together with the current user as author, not the note's original
    /// creator.
    /// </summary>
    private void OpenEditNoteModal(SensorNoteModel note)
    {
        isEditMode = true;
        editingNoteId = note.Id;
        inputTitle = note.Title;
        inputDetail = note.Detail;
        authorName = ResolveAuthor();
        errorMessage = string.Empty;
        showModal = true;
    }

    /// <summary>
    /// Only hides the modal. Form values, edit mode and editingNoteId stay as they are until the
    /// next Open method resets them.
    /// </summary>
    private void CloseModal()
    {
        showModal = false;
    }

    /// <summary>
    /// Validates, marks the form as saving, calls update or add, and then either closes and reloads
    /// or shows an error. isSaving is always reset in finally, even when the service throws.
    /// </summary>
    private async Task SaveNote()
    {
        // Only the title is required. A whitespace-only title fails, and the method returns
        // without calling the service or setting isSaving.
        if (string.IsNullOrWhiteSpace(inputTitle))
        {
            errorMessage = "Please enter a note title.";
            return;
        }

        isSaving = true;
        errorMessage = string.Empty;
        // Forces a render so the disabled buttons and spinner appear before the await. Without it,
        // they would show only after the await had already yielded.
        StateHasChanged();

        try
        {
            // Both conditions must hold for an update. Otherwise a new note is added for SensorId.
            if (isEditMode && editingNoteId.HasValue)
            {
                // The service returns a tuple. Only the success flag and message are used here,
                // and the middle element is discarded.
                var (success, _, message) = await SensorService.UpdateSensorNoteAsync(
                    editingNoteId.Value, inputTitle, inputDetail, authorName);

                // On success, the modal closes first, and the list is then reloaded from the
                // service so the edit and its timestamps come from stored data.
                if (success)
                {
                    showModal = false;
                    await LoadNotes();
                }
                else
                {
                    errorMessage = message;
                }
            }
            else
            {
                var (success, _, message) = await SensorService.AddSensorNoteAsync(
                    SensorId, inputTitle, inputDetail, authorName);

                if (success)
                {
                    showModal = false;
                    await LoadNotes();
                }
                else
                {
                    errorMessage = message;
                }
            }
        }
        catch (Exception ex)
        {
            // Shows the exception text in the form. The modal stays open and the inputs are kept,
            // so the user can retry.
            errorMessage = ex.Message;
        }
        finally
        {
            isSaving = false;
            // Re-renders so the buttons are enabled again and any message, or the closed modal,
            // becomes visible.
            StateHasChanged();
        }
    }

    /// <summary>
    /// There is no confirmation step, and the delete is sent immediately.
    /// </summary>
    private async Task HandleDeleteNote(Guid noteId)
    {
        // Only a boolean comes back. On false, nothing changes and no error is shown.
        var success = await SensorService.DeleteSensorNoteAsync(noteId);
        if (success)
        {
            // Removes the note locally instead of reloading, so the list shows the deletion
            // without another fetch.
            notes.RemoveAll(n => n.Id == noteId);
            StateHasChanged();
        }
    }
}
