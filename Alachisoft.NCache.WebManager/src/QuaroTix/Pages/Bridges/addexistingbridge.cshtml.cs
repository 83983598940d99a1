/*
 * Razor Pages handler for importing bridges that already exist on a bridge node into the session's
 * bridge managers. An AJAX post lists the distinct bridge IDs found on a node, opening a
 * credentialed connection first when needed. The form post then fetches that node's bridge
 * configurations again, creates a session bridge manager for each one whose ID was checked, and
 * returns to the index page.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Utility;
using System.Collections;

namespace QuaroTix.Pages.Bridges
{
    public class addexistingbridgeModel : Alachisoft.NCache.WebManager.Pages.AbstractPageModel
    {
        private readonly ILogger<addexistingbridgeModel> _logger;
        
        [BindProperty]
        public string NodeIp { get; set; }        
        private readonly BridgeNodeManager _nodeManager = BridgeNodeManager.Instance;

        private ArrayList existingBridges = new ArrayList();
        private ArrayList bridges = new ArrayList();

        /// <summary>
        /// Session-backed list read from "SelectedBridges"; when the key is absent, the field's
        /// current list is returned.
        /// </summary>
        public ArrayList Bridges 
        { 
            get
            {
                byte[] jObject;
                if (HttpContext.Session.TryGetValue("SelectedBridges", out jObject))
                {
                    bridges = (ArrayList)Helper.DeSerialize(jObject);
                }
                return bridges;
            }
        }
        public addexistingbridgeModel(Alachisoft.NCache.WebManager.DependencyInjection.IDependencyInverter inverter, ILogger<addexistingbridgeModel> logger) : base(inverter)
        {
            _logger = logger;
        }
        
        public ActionResult OnGet()
        {
            // Resets the per-node bridge listing on each visit; returning null lets the page
            // render normally.
            base.HttpContext.Session.Remove("BridgesOnNode");
            return null;
        }

        public ActionResult OnPost()
        {
            // Values of the checked "table_records" boxes, each expected to be a bridge ID.
            IList<string> chkBoxCache = (IList<string>)Request.Form["table_records"];

            BridgeNode node = this._nodeManager.CreateOrGet(NodeIp);

            // An unknown node skips the import but still redirects to the index.
            if (node != null)
            {
                Alachisoft.NCache.Bridging.Configuration.BridgeConfiguration[] bridgeConfigArray = node.GetAllBridgesConfigurationAsync().Result;

                foreach (Alachisoft.NCache.Bridging.Configuration.BridgeConfiguration bridge in bridgeConfigArray)
                {
                    // Compares each bridge ID with every checked value; a match creates or reuses
                    // that bridge's manager in session.
                    for (int i = 0; i < chkBoxCache.Count; i++)
                    {
                        if (chkBoxCache[i] == bridge.ID)
                        {
                            SessionBridgeManager.CreateOrGetBridgeManager(bridge, _logger);
                        }

                    }

                }
            }
            return RedirectToPage("./index");
        }
        public JsonResult OnPostAddExistingBridge(string ip)
        {
            try
            {
                // When the base page says credentials apply, a secure connection is set up before
                // the node is fetched.
                if(ShouldUseCredentials(out var uid, out var password))
                {
                    _nodeManager.CreateSecureConnection(ip, uid, password);
                }
                var bridges = _nodeManager.CreateOrGet(ip).GetAllBridgesConfigurationAsync().Result;

                // A local list, separate from the session-backed Bridges property, that keeps each
                // bridge ID once even if it repeats.
                ArrayList Bridges = new ArrayList();

                foreach (Alachisoft.NCache.Bridging.Configuration.BridgeConfiguration bridge in bridges)
                {
                    if (!Bridges.Contains(bridge.ID))
                    {
                        Bridges.Add(bridge.ID);
                    }
                }
                if (Bridges.Count < 1)
                {
                    return new JsonResult("No bridge exists on given node.");
                }
                return new JsonResult(Bridges);
            }
            catch (Exception ex)
            {
                // Any failure is returned to the client as the exception message in the JSON body.
                return new JsonResult(ex.Message);
            }

        }

        public JsonResult OnPostClearSessionedBridges()
        {
            // Removes "ExistingBridges" as well as the "SelectedBridges" key read by Bridges.
            HttpContext.Session.Remove("ExistingBridges");
            HttpContext.Session.Remove("SelectedBridges");
            return new JsonResult(true);
        }
    }
}
