/*
 * Writes the markup for two settings dialogs of the local-cache page. One dialog marks which
 * attributes of compact-serialized classes are serialized. The other picks assemblies and classes,
 * and their attributes, to index for object queries. Each method streams fixed HTML pieces in
 * order through the page's literal and attribute writers, so it only makes sense while the page is
 * rendering. Neither reads page state or input, and the trees and grid are written as empty
 * containers identified by id.
 */
using System.Threading.Tasks;

namespace QuaroTix.Pages.LocalCaches
{
    public partial class Pages_LocalCaches_settings : Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// Emits the Edit Attributes dialog body in one pass. The writes must stay in this order
        /// because several literals end inside an open tag that the following attribute pairs and
        /// literal complete.
        /// </summary>
        public async Task EditAttributesSection()
        {
            // This literal stops inside the opening tag of the visible text box. Its click handler
            // clicks the hidden label, whose for attribute names the hidden file input, so
            // clicking the box opens the file chooser.
            WriteLiteral("\r\n                <div class=\"panel-body container-fluid\">\r\n                    <div class=\"card\">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"mt-2 col-md-10\">\r\n                                Edit Attributes of class which are selected as compact serialization.\r\n                            </div>\r\n                            <div class=\"pb-0 pl-3\">\r\n                                <div class=\"form-row mb-1 col-md-8 ml-0 pl-0\">\r\n                                    <div class=\"input-group edit-input-file custom_input_file\">\r\n                                        <label class=\"font-weight-bold col-form-label mr-3 pr-2\">Assembly</label>\r\n                                        <input type=\"text\" id=\"editattributesfileInputSelection\" class=\"col-sm-8 border-rectangular\" onclick=\"$('#editAttributeFileInputLabel').click();\"");
            // With an attribute value count of zero, Begin writes the prefix and End writes the
            // closing quote, so this pair emits required="" with nothing between. Presence alone
            // makes the field required in HTML.
            BeginWriteAttribute(@"required", @" required=""", 237475, @"""", 237486, 0);
            EndWriteAttribute();
            // Same empty-valued pattern for accept. Moving this pair past the next literal would
            // push the attribute outside the input tag.
            BeginWriteAttribute(@"accept", @" accept=""", 237487, @"""", 237496, 0);
            EndWriteAttribute();
            // Closes the text input and writes the Browse button and a hidden label. The Browse
            // button clicks the same label, so the label's id and for value must match the onclick
            // selectors and the file input's id, or neither click reaches the chooser.
            WriteLiteral(" placeholder=\"Choose a file...\" style=\"cursor: pointer;\">\r\n                                        <button class=\"input-group-text btn btn-choose ml-4\" type=\"button\" title=\"Browse Assemblies\" onclick=\"$('#editAttributeFileInputLabel').click();\">\r\n                                            Browse\r\n                                        </button>\r\n                                        <label for=\"editAttributeFileInput\" id=\"editAttributeFileInputLabel\" class=\"input-group-text\" style=\"display: none;\">\r\n                                        </label>\r\n                                        <input type=\"file\" accept=\".dll,.jar\" class=\"form-control input-sm border-0\" id=\"editAttributeFileInput\"");
            // The file input gets an empty value attribute the same way. The literal that follows
            // finishes its opening tag and hides it with display: none.
            BeginWriteAttribute(@"value", @" value=""", 238200, @"""", 238208, 0);
            EndWriteAttribute();
            // editAttributeTree is written as an empty div, and nothing in this method fills it.
            // The OK button is type="button", so it does not submit a form by itself.
            WriteLiteral(" title=\"Enter a Unique Provider Name\" placeholder=\"Enter Unique Provider Name\" autocomplete=\"off\" style=\"display: none;\">\r\n                                    </div>\r\n                                </div>\r\n                                <div class=\"form-row mt-4\">\r\n                                    <label class=\"col-form-label col-md-6\">Mark check to attribute(s), that you do want to be compact serialized.</label>\r\n                                    <div class=\"col-md-7\">\r\n                                        <div class=\"card card-scrollable fixed_height_200\">\r\n                                            <div id=\"editAttributeTree\"></div>\r\n                                        </div>\r\n                                    </div>\r\n                                </div>\r\n                            </div>\r\n                            <div class=\"text-right mt-5 mb-2\">\r\n                                <button type=\"button\" id=\"editattributesFormSubmitBtn\" class=\"btn btn-okcancel btn-width\">OK</button>\r\n ");
            // Continues the previous literal mid-line. The split only affects how the string is
            // written, and the output is one continuous run that closes the card and panel divs.
            WriteLiteral("                               <button type=\"button\" class=\"btn btn-okcancel btn-width close-btn\">Cancel</button>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n            ");
        }
        /// <summary>
        /// Emits the Query Indexing dialog: a library picker, a tree of browsed assemblies with an
        /// Add button, a Name/Datatype grid with a Remove button, then a hidden multi-file input
        /// and OK/Cancel buttons.
        /// </summary>
        public async Task QueryIndexingSection()
        {
            // Unlike the edit-attributes dialog, the text box here clicks the file input directly
            // by id rather than through a label. The Browse button written below does the same.
            WriteLiteral("\r\n                    <div class=\"panel-body container-fluid\">\r\n                        <div class=\"card\">\r\n                            <div class=\"card-body pt-2 pl-2\">\r\n                                <div class=\"col-md-12\">\r\n                                    <p class=\"mb-2\">Please click on Browse button and select the assembly which contains the classes that you want to store in cache for object query. You also need to define the attributes that Cache should index.</p>\r\n                                    <div class=\"form-row mb-2\">\r\n                                        <label class=\"font-weight-bold col-sm-2\">Library</label>\r\n                                        <div class=\"col-sm-7\">\r\n                                            <input type=\"text\" id=\"QueryfileInputSelection\" class=\"form-control input-sm col-md-12\"");
            // Empty required and accept attributes are written on the text box exactly as in the
            // other dialog.
            BeginWriteAttribute(@"required", @" required=""", 241528, @"""", 241539, 0);
            EndWriteAttribute();
            BeginWriteAttribute(@"accept", @" accept=""", 241540, @"""", 241549, 0);
            EndWriteAttribute();
            WriteLiteral(" placeholder=\"Choose a file...\" style=\"cursor: pointer;\" onclick=\"$('#queryIndexFileInput').click();\">\r\n                                        </div>\r\n                                        <div class=\"col-sm-2\">\r\n                                            <button class=\"input-group-text btn\" type=\"button\" data-toggle=\"tooltip\" data-placement=\"top\"");
            // The tooltip buttons get an empty title from this pair, and their tooltip text goes
            // into data-original-title in the next literal.
            BeginWriteAttribute(@"title", @" title=""", 241903, @"""", 241911, 0);
            EndWriteAttribute();
            WriteLiteral(" data-original-title=\"Browse Assemblies\" onclick=\"$('#queryIndexFileInput').click();\"> Browse</button>\r\n                                        </div>\r\n                                    </div>\r\n                                    <div class=\"form-row mb-2\">\r\n                                        <label class=\"font-weight-bold col-sm-2\">Browsed Assemblies</label>\r\n                                        <div class=\"col-sm-7\">\r\n                                            <div class=\"card card-scrollable custom_tree_height pl-0\">\r\n                                                <div class=\"card-body p-2\">\r\n                                                    <div class=\"card-body p-2\">\r\n                                                        <div id=\"queryIndexSelectionTreeForm\"> </div>\r\n                                                    </div>\r\n                                                </div>\r\n                                            </div>\r\n                                        </div>\r\n         ");
            WriteLiteral("                               <div class=\" col-sm-2 \">\r\n                                            <button type=\"button\" id=\"btn_addqueryIndexForm\" class=\"input-group-text btn\" data-toggle=\"tooltip\" data-placement=\"top\"");
            // Same empty title for the Add Selected Classes button. Its id is the only handle the
            // markup gives it, since it has no onclick.
            BeginWriteAttribute(@"title", @" title=""", 243157, @"""", 243165, 0);
            EndWriteAttribute();
            WriteLiteral(" data-original-title=\"Add Selected Classes\">  Add Selected Classes</button>\r\n                                        </div>\r\n                                    </div>\r\n                                    <div class=\"form-row\">\r\n                                        <label class=\"font-weight-bold mb-1 col-sm-2\">Select Attributes </label>\r\n                                        <div class=\"col-sm-7\">\r\n                                            <div class=\"card card-scrollable custom_tree_height pl-0\">\r\n                                                <div class=\"card-body p-2\">\r\n                                                    <table id=\"queryIndexSelectedTreeGrid\" class=\"table-bordered\" style=\"width:100%\">\r\n                                                        <colgroup style=\"width:100%\">\r\n                                                            <col width=\"70%\" />\r\n                                                            <col width=\"30%\" />\r\n                                                    ");
            // Opens the grid's tbody. The next write closes it with no rows in between, so this
            // method always renders the grid empty.
            WriteLiteral("    </colgroup>\r\n                                                        <thead>\r\n                                                            <tr>\r\n                                                                <th>Name</th>\r\n                                                                <th>Datatype</th>\r\n                                                            </tr>\r\n                                                        </thead>\r\n                                                        <tbody>\r\n");
            WriteLiteral("                                                        </tbody>\r\n                                                    </table>\r\n                                                </div>\r\n                                            </div>\r\n                                        </div>\r\n                                        <div class=\" col-sm-2 \">\r\n                                            <button type=\"button\" id=\"btn_removequeryIndexForm\" class=\"input-group-text btn\" data-toggle=\"tooltip\" data-placement=\"top\"");
            // Empty title for the Remove Selected Classes button, matching the Add button's
            // pattern.
            BeginWriteAttribute(@"title", @" title=""", 245604, @"""", 245612, 0);
            EndWriteAttribute();
            // This file input is hidden with visibility:hidden and zero height rather than
            // display:none. It accepts .json as well as .dll and .jar.
            WriteLiteral(" data-original-title=\"Remove Selected Classes\">Remove Selected Classes</button>\r\n                                        </div>\r\n                                    </div>\r\n                                    <input id=\"queryIndexFileInput\" type=\"file\" class=\"input-ghost\" style=\"visibility:hidden; height:0\" accept=\".dll,.jar,.json\"");
            // Emits an empty multiple attribute, which lets the chooser return several files in
            // one pick. The literal after it closes the input tag.
            BeginWriteAttribute(@"multiple", @" multiple=""", 245946, @"""", 245957, 0);
            EndWriteAttribute();
            // Ends the dialog with OK and Cancel, both type="button". The OK button is identified
            // only by queryIndexFormSubmitBtn, and Cancel only by its close-btn class.
            WriteLiteral(">\r\n                                    <div class=\"actionBar m-0 border-0\">\r\n                                        <button type=\"button\" id=\"queryIndexFormSubmitBtn\" class=\"btn btn-okcancel btn-width\">OK</button>\r\n                                        <button type=\"button\" class=\"btn btn-okcancel btn-width close-btn\">Cancel</button>\r\n                                    </div>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n                ");
        }
    }
}
