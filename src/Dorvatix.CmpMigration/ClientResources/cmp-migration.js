/*
 * The CMP migration screen's script: plain DOM code, no framework and no build step. It fills the
 * markup of Views/CmpMigration/Index.cshtml and the folder selector dialog from the CmpMigration
 * controller's endpoints, whose URL the view puts in data-dorvatix-cmp-migration-controller-url.
 */
(function () {
    const $ = id => document.getElementById(id);
    const baseUrl = $("cmp-migration").getAttribute("data-dorvatix-cmp-migration-controller-url");
    const editUrl = $("cmp-edit-link").getAttribute("href");
    // The order of AssetMigrationResultType, which reaches the browser as a number.
    const resultTypes = ["UnsupportedType", "Exception", "AssetNotUsed", "Migrated", "AlreadyMigrated"];
    const options = ["moveNotUsedAssets", "removeAssetAfterMove", "keepFoldersStructure", "matchAssetsByName"];
    const dialog = $("cmp-folder-selector"), overlay = $("cmp-folder-selector-overlay");
    const tree = dialog.querySelector(".tree");
    let folder = null, picked = null;

    // GET unless a body is given. A failed request throws with its status and whatever the server
    // wrote, so that the screen can show it where the answer would have gone.
    async function call(action, query, body) {
        const response = await fetch(baseUrl + "/" + action + (query ? "?" + new URLSearchParams(query) : ""),
            body === undefined ? {} : { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify(body) });
        const text = await response.text();
        if (!response.ok) {
            throw new Error(action + " failed: HTTP " + response.status + " " + response.statusText + (text ? ": " + text : ""));
        }
        return text ? JSON.parse(text) : null;
    }

    function show(id, text, failed) {
        $(id).textContent = text;
        $(id).classList.toggle("cmp-failed", !!failed);
    }

    function table(id, heads, rows) {
        const t = document.createElement("table");
        for (const [cells, tag] of [[heads, "th"], ...rows.map(row => [row, "td"])]) {
            const tr = t.insertRow();
            for (const value of cells) {
                tr.appendChild(document.createElement(tag)).textContent = value ?? "";
            }
        }
        $(id).replaceChildren(t);
    }

    async function checkLicence() {
        try {
            // The bare value true means a valid licence; a refusal comes as its title and reason.
            const answer = await call("CheckAuthentication");
            show("cmp-licence", answer === true ? "valid" : answer.title + ": " + answer.errorMessage, answer !== true);
        } catch (e) {
            show("cmp-licence", e.message, true);
        }
    }

    async function loadInfo() {
        const id = $("cmp-content-id").value.trim();
        // Descendants stay off until the loaded content proves to be a folder with subfolders.
        $("cmp-descendants").checked = false;
        $("cmp-descendants").disabled = true;
        $("cmp-edit-link").hidden = !id;
        $("cmp-edit-link").href = editUrl.replace("####", id);
        show("cmp-info", id ? "loading…" : "");
        if (!id) return;
        try {
            const info = await call("LoadInfo", { selectedContent: id });
            const node = info.node;
            if (info.isError) {
                show("cmp-info", info.message, true);
            } else if (info.isAsset) {
                // For a single item the loader fills in only the used flag.
                show("cmp-info", node.name + (node.numberOfUsedAssets ? " is used by CMS content" : " is not used by any CMS content"));
            } else {
                // The folder's used and unused counts are its own media; the total and the
                // "N subfolders" row cover everything beneath it.
                table("cmp-info", ["Folder", "Used", "Unused", "Total"], [node, ...(node.children || [])]
                    .map(n => [n.name, n.numberOfUsedAssets, n.numberOfUnusedAssets, n.totalNumberOfAssets]));
                $("cmp-descendants").disabled = !(await call("ContentHasSubfolders", { contentLink: id }));
            }
        } catch (e) {
            show("cmp-info", e.message, true);
        }
    }

    function openDialog(open) {
        dialog.classList.toggle("cmp-open", open);
        overlay.classList.toggle("cmp-open", open);
    }

    // A level is fetched only when its folder is expanded, as a CMP library can hold many folders.
    async function listFolders(parent, folderId) {
        const list = parent.appendChild(document.createElement("ul"));
        list.textContent = "loading…";
        try {
            const folders = await call("GetFolders", folderId ? { folderId } : null);
            list.textContent = folders.length ? "" : "no folders";
            for (const f of folders) {
                const item = list.appendChild(document.createElement("li"));
                const toggle = item.appendChild(document.createElement("button"));
                const name = item.appendChild(document.createElement("span"));
                toggle.type = "button";
                toggle.textContent = "+";
                name.textContent = f.name;
                toggle.onclick = () => {
                    const children = item.querySelector("ul");
                    toggle.textContent = children ? "+" : "−";
                    children ? children.remove() : listFolders(item, f.id);
                };
                name.onclick = () => {
                    tree.querySelectorAll(".cmp-picked").forEach(x => x.classList.remove("cmp-picked"));
                    name.classList.add("cmp-picked");
                    picked = f;
                };
            }
        } catch (e) {
            list.textContent = e.message;
            list.className = "cmp-failed";
        }
    }

    $("cmp-choose-folder").onclick = () => {
        picked = null;
        tree.replaceChildren();
        openDialog(true);
        listFolders(tree, null);
    };
    $("select-cmp-cancel").onclick = overlay.onclick = () => openDialog(false);
    $("select-cmp-select").onclick = () => {
        if (!picked) return;
        folder = picked;
        show("cmp-folder", folder.name);
        openDialog(false);
    };

    async function progress() {
        try {
            const p = await call("GetProgress");
            show("cmp-progress", p.numberOfMigratedContents + " migrated" + (p.lastUpdatedContentName ? ", last: " + p.lastUpdatedContentName : ""));
        } catch (e) {
            show("cmp-progress", e.message, true);
        }
    }

    $("cmp-migrate").onclick = async () => {
        const body = { folderId: folder && folder.id, contentId: $("cmp-content-id").value.trim(), descendants: $("cmp-descendants").checked };
        options.forEach(o => body[o] = $(o).checked);
        show("cmp-result", "migrating…");
        $("cmp-log").replaceChildren();
        // Migrate answers only when it is done, so progress is polled beside it.
        const timer = setInterval(progress, 1000);
        try {
            const answer = await call("Migrate", null, body);
            show("cmp-result", (answer.isSuccess ? "" : "Failed: ") + answer.message, !answer.isSuccess);
            // A refused request has no log.
            if (answer.log) {
                table("cmp-log", ["Content", "Result", "Message", "Seconds", "New reference"], answer.log
                    .map(r => [r.contentName, resultTypes[r.assetMigrationResultType], r.message, r.migrationTime, r.newReference]));
            }
        } catch (e) {
            show("cmp-result", e.message, true);
        }
        clearInterval(timer);
        progress();
    };

    function addField(field) {
        const row = $("cmp-fields").tBodies[0].insertRow();
        for (const key of ["cmsName", "cmpName"]) {
            const input = row.insertCell().appendChild(document.createElement("input"));
            input.value = field[key] || "";
        }
        const remove = row.insertCell().appendChild(document.createElement("button"));
        remove.type = "button";
        remove.textContent = "Remove";
        remove.onclick = () => row.remove();
    }

    async function loadFields(note) {
        $("cmp-fields").tBodies[0].replaceChildren();
        try {
            (await call("GetConfigurationFields")).forEach(addField);
            const missing = (await call("GetNotExistingFields")).fields;
            show("cmp-fields-state", note + (missing.length ? "Mapped fields that CMP lacks: " + missing.join(", ") : "CMP has every mapped field."), missing.length > 0);
        } catch (e) {
            show("cmp-fields-state", note + e.message, true);
        }
    }

    $("cmp-add-field").onclick = () => addField({});
    $("cmp-save-fields").onclick = async () => {
        // Saving replaces the whole mapping, so every row is sent; rows without a CMS name are dropped.
        const fields = [...$("cmp-fields").tBodies[0].rows]
            .map(row => ({ cmsName: row.cells[0].firstChild.value.trim(), cmpName: row.cells[1].firstChild.value.trim() }))
            .filter(f => f.cmsName);
        try {
            await call("UpdateMigrationFields", null, { fields });
        } catch (e) {
            return show("cmp-fields-state", e.message, true);
        }
        loadFields("Saved " + fields.length + " mappings. ");
    };

    $("cmp-load-info").onclick = loadInfo;
    checkLicence();
    progress();
    loadFields("");
})();
