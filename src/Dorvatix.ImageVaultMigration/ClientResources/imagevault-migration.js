/*
 * Client script of the add-on's two admin screens, loaded by both views as the client resource
 * "dorvatix-imagevault-migration". The views render #root with the controllers' URLs in data-*
 * attributes: given the migration controller's URL it builds the migration screen, else the
 * ImageVault browser. Plain DOM code with no framework or build step; it only calls the existing
 * endpoints, and a failed request is shown as text next to the action that made it.
 */
(() => {
    "use strict";

    const root = document.getElementById("root");
    const browserUrl = root.dataset.dorvatixImageVaultBrowserControllerUrl;
    const migrationUrl = root.dataset.dorvatixImageVaultMigrationControllerUrl;
    const targetUrl = root.dataset.dorvatixTargetControllerUrl;
    // Razor writes the flag as "True" or "False".
    const targetType = /^true$/i.test(root.dataset.dorvatixIsCmp) ? "CMP" : "CMS";
    const resultTypes = ["UnsupportedType", "Exception", "ImageVaultMediaFileMissing", "Migrated",
        "MigratedWithoutMetadata", "AlreadyMigrated", "DryRun", "SkippedBecauseOfLackOfAttribute"];

    function el(tag, props, ...children) {
        const node = Object.assign(document.createElement(tag), props);
        node.append(...children.flat().filter(c => c != null));
        return node;
    }

    const button = (text, onclick) => el("button", { type: "button", onclick }, text);
    const status = () => el("div", { className: "dx-status" });
    const section = (title, ...children) => root.append(el("section", {}, el("h2", {}, title), ...children));
    // Exception texts run on into a stack trace; the first line says what went wrong.
    const firstLine = text => text ? el("div", { className: "dx-error" }, text.split("\n")[0]) : null;

    function checkbox(text, checked) {
        const input = el("input", { type: "checkbox", checked: !!checked });
        return [input, el("label", {}, input, " " + text)];
    }

    // The endpoints answer a failure as plain text (BadRequest, NotFound), as JSON with error and
    // details (503 when ImageVault is unreachable) or as problem details; each becomes one message.
    // A download is handed back as the response itself.
    async function request(url, options, raw) {
        const response = await fetch(url, options);
        if (raw && response.ok) {
            return response;
        }
        const text = await response.text();
        let body = text;
        try { body = JSON.parse(text); } catch { /* a plain text answer */ }
        if (!response.ok || body?.error) {
            const message = typeof body === "string" ? body : [body?.error || body?.title, body?.details].filter(Boolean).join(": ");
            throw new Error(`Request failed (${response.status}): ${message || response.statusText}`);
        }
        return body;
    }

    const get = (url, params) => request(url + "?" + new URLSearchParams(params));
    const post = (url, body) => request(url, { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify(body) });

    // Runs one user action and writes its failure into the action's own status element.
    async function run(out, action) {
        out.textContent = "";
        out.classList.remove("dx-error");
        try {
            await action();
        } catch (e) {
            out.textContent = e.message;
            out.classList.add("dx-error");
        }
    }

    // Thumbnail URLs are absolute on the ImageVault server and load without a token. Given a
    // selection, each thumbnail gets a checkbox that puts its item id in it. The controller caps
    // the preview at 60 items.
    async function showThumbnails(list, vaultId, selection) {
        list.replaceChildren();
        const items = await get(browserUrl + "/GetVaultMediaItems", { vaultId, maxItems: 60 });
        list.append(...items.map(item => el("label", { className: "dx-thumb", title: `${item.name} (${item.id})` },
            el("img", { src: item.url, alt: item.name }),
            selection && el("input", { type: "checkbox", onchange: e => selection[e.target.checked ? "add" : "delete"](item.id) }),
            item.name)));
    }

    function browserScreen() {
        const auth = el("p");
        const vaults = el("ul");
        const vaultsStatus = status();
        const thumbsStatus = status();
        const thumbs = el("div", { className: "dx-thumbs" });
        root.append(el("h1", {}, "ImageVault browser"), auth, vaults, vaultsStatus, thumbsStatus, thumbs);
        run(auth, async () => {
            auth.textContent = await get(browserUrl + "/CheckAuthentication") ? "Signed in to ImageVault." : "Not signed in to ImageVault.";
        });
        run(vaultsStatus, async () => {
            for (const vault of await get(browserUrl + "/GetVaults")) {
                const count = el("span");
                vaults.append(el("li", {}, button(vault.name, () => run(thumbsStatus, () => showThumbnails(thumbs, vault.id))), " ", count));
                run(count, async () => {
                    count.textContent = await get(browserUrl + "/GetVaultStatistics", { vaultId: vault.id }) + " items";
                });
            }
        });
    }

    // GetTreeNodes gives folders with their children, and each grandchild carries one placeholder
    // child with an empty label for children not loaded yet; expanding it asks again with its id.
    function addNodes(list, nodes, pick, out) {
        for (const node of nodes) {
            const children = el("ul", { hidden: true });
            let pending = node.children?.length === 1 && !node.children[0].label;
            if (!pending) {
                addNodes(children, node.children || [], pick, out);
            }
            const toggle = button("+", () => run(out, async () => {
                if (pending) {
                    addNodes(children, await get(targetUrl + "/GetTreeNodes", { targetType, folderId: node.id }), pick, out);
                    pending = false;
                }
                children.hidden = !children.hidden;
                toggle.textContent = children.hidden ? "+" : "-";
                toggle.classList.toggle("dx-leaf", !children.childElementCount);
            }));
            toggle.className = pending || children.childElementCount ? "dx-toggle" : "dx-toggle dx-leaf";
            const label = el("a", { href: "#", onclick: e => { e.preventDefault(); pick(node, label); } }, `${node.label} (${node.id})`);
            list.append(el("li", {}, toggle, label, children));
        }
    }

    function migrationScreen() {
        const selection = new Set();
        let folderId = null;
        let jobId = null;
        let timer = null;
        // The uploaded report's name and items: the server keeps none, so every page posts them back.
        let uploaded = null;
        let reportPage = 1;

        const licence = el("p");
        root.append(el("h1", {}, "ImageVault migration"), el("p", {}, "Version " + root.dataset.dorvatixImagevaultMigrationVersion), licence);
        run(licence, async () => {
            // Both answers are 200: true, or Title and ErrorMessage when the licence is refused.
            const result = await get(migrationUrl + "/CheckLicense");
            licence.textContent = result === true ? "Licence: valid." : `Licence refused: ${result.title}. ${result.errorMessage}`;
        });

        const sourceStatus = status();
        const vaultSelect = el("select");
        const vaultCount = el("span");
        const thumbs = el("div", { className: "dx-thumbs" });
        const node = el("input", { size: 8, placeholder: "content id" });
        vaultSelect.onchange = () => run(sourceStatus, async () => {
            selection.clear();
            vaultCount.textContent = "";
            vaultCount.textContent = await get(browserUrl + "/GetVaultStatistics", { vaultId: vaultSelect.value })
                + " items; tick some to migrate only those, or none for all.";
            await showThumbnails(thumbs, vaultSelect.value, selection);
        });
        section("Source", el("div", {}, "Vault ", vaultSelect, " ", vaultCount), thumbs,
            el("div", {}, "Or only the ImageVault media used from CMS node ", node, " (empty: the vault)"), sourceStatus);
        run(sourceStatus, async () => {
            vaultSelect.append(...(await get(browserUrl + "/GetVaults")).map(v => el("option", { value: v.id }, v.name)));
            if (vaultSelect.value) {
                vaultSelect.onchange();
            }
        });

        const targetStatus = status();
        const folderLine = el("p", {}, "No target folder picked.");
        const tree = el("ul", { className: "dx-tree" });
        let picked = null;
        const pick = (target, label) => {
            picked?.classList.remove("dx-picked");
            (picked = label).classList.add("dx-picked");
            folderId = target.id;
            folderLine.textContent = `Target folder: ${target.label} (${target.id})`;
        };
        section("Target folder", folderLine, tree, targetStatus);
        run(targetStatus, async () => addNodes(tree, await get(targetUrl + "/GetTreeNodes", { targetType }), pick, targetStatus));

        const fields = el("p");
        const fieldsStatus = status();
        section("Metadata fields", fields, button("Ensure metadata fields", () => run(fieldsStatus, async () => {
            await get(targetUrl + "/EnsureMetadataFields", { targetType });
            fieldsStatus.textContent = "The metadata fields are in place.";
        })), fieldsStatus);
        run(fieldsStatus, async () => {
            fields.textContent = "Required: " + (await get(targetUrl + "/GetRequiredMetadataFields", { targetType })).join(", ");
        });

        // The defaults are those of MigrationSettings, so a job saves nothing until Dry run is off.
        const options = [
            ["MatchAssetsByName", "Match assets by name in the target folder", true],
            ["SkipAlreadyMappedProperties", "Skip already mapped properties", true],
            ["DryRun", "Dry run (save nothing)", true],
            ["CopyXhtmlPropertiesWithoutImagesToMigrate", "Copy XHTML properties without images to migrate", false],
            ["Recursive", "Recursive (CMS node)", true],
            ["IncludeDependencies", "Include dependencies (CMS node)", true]
        ].map(([name, text, checked]) => [name, ...checkbox(text, checked)]);
        section("Options", options.map(([, , label]) => el("div", {}, label)));

        const jobLine = el("p");
        const jobStatus = status();
        const pollStatus = status();
        const progress = el("div");
        section("Migration", button("Start", () => run(jobStatus, async () => {
            // Right after Migrate returns, the status can still be the previous job's Completed;
            // each job stamps its start, so the new one has ended only at a Completed with a
            // stamp other than the one read before Start (both stamps from the server's clock).
            const before = (await get(migrationUrl + "/GetMigrationStatus")).currentDateTime;
            // Migrate reads the node only when no vault is given.
            const fromVault = !node.value.trim();
            jobId = await post(migrationUrl + "/Migrate", Object.assign({
                TargetType: targetType,
                VaultId: fromVault && vaultSelect.value ? Number(vaultSelect.value) : null,
                MigrateFromCMSNode: fromVault ? null : node.value.trim(),
                SelectedItemIds: fromVault ? [...selection] : null,
                FolderId: folderId
            }, Object.fromEntries(options.map(([name, input]) => [name, input.checked]))));
            jobLine.textContent = `Job ${jobId} started.`;
            poll(before);
        })), button("Cancel", () => run(jobStatus, async () => {
            await post(migrationUrl + "/CancelMigrationJob", { id: jobId });
            jobStatus.textContent = `Cancel requested for job ${jobId}.`;
        })), jobLine, jobStatus, pollStatus, progress);

        async function poll(before) {
            let ended = false;
            await run(pollStatus, async () => {
                const s = await get(migrationUrl + "/GetMigrationStatus");
                progress.replaceChildren(el("p", {}, `Phase: ${s.migrationPhase}${s.aborted ? " (cancelled)" : ""}; `
                    + `${s.totalItems} items in this phase; ${s.processedImageVaultItemsCount} ImageVault items processed; `
                    + `${s.itemsScanned} content items scanned; ${(s.totalBytesProcessed / 1024).toFixed(1)} KB migrated.`));
                progress.append(firstLine(s.errorMessage) || "", el("ul", {}, s.lastMigratedItems.map(i =>
                    el("li", {}, `${i.fileName}: ${i.assetMigrationResultType}, ${i.assetUsages.length} usage(s)`))));
                ended = s.migrationPhase === "Completed" && s.currentDateTime !== before;
            });
            clearTimeout(timer);
            if (ended) {
                uploaded = null;
                loadReport(1);
            } else {
                timer = setTimeout(poll, 1000, before);
            }
        }

        const reportStatus = status();
        const search = el("input", { type: "search", placeholder: "Search" });
        const type = el("select", {}, el("option", { value: "" }, "All result types"), resultTypes.map(t => el("option", {}, t)));
        const [hideNoUsages, hideLabel] = checkbox("Hide items without usages");
        const [onlyFailed, failedLabel] = checkbox("Only failed usages");
        const filters = el("form", { onsubmit: e => { e.preventDefault(); loadReport(1); } },
            search, " ", type, " ", hideLabel, failedLabel, el("button", {}, "Show"));
        const source = el("p");
        const summary = el("p");
        const rows = el("tbody");
        const pageInfo = el("span");
        const prev = button("Previous", () => loadReport(reportPage - 1));
        const next = button("Next", () => loadReport(reportPage + 1));
        const file = el("input", { type: "file", accept: ".json" });
        section("Report", filters, source, summary,
            el("table", {}, el("tr", {}, ["File", "ImageVault id", "Result", "New file", "Usages"].map(h => el("th", {}, h))), rows),
            el("div", {}, prev, pageInfo, next),
            el("div", {}, button("Download report", download), " ", file, button("Upload report", upload),
                button("Show the last job's report", () => { uploaded = null; loadReport(1); })),
            reportStatus);

        function loadReport(page) {
            return run(reportStatus, async () => {
                const filter = { page, pageSize: 10, search: search.value, hideNoUsages: hideNoUsages.checked, onlyFailedUsages: onlyFailed.checked };
                showReport(uploaded
                    ? await post(migrationUrl + "/GetPaginatedUploadedReport", { ...filter, items: uploaded.items, types: type.value ? [type.value] : null })
                    : await get(migrationUrl + "/GetPaginatedMigrationResults", { ...filter, types: type.value }));
            });
        }

        function showReport(r) {
            reportPage = r.currentPage;
            source.textContent = uploaded ? `Uploaded report: ${uploaded.name}` : "Report of the last job";
            summary.textContent = (Object.entries(r.allResultCounts).map(([t, n]) => `${t} ${n}`).join(", ") || "No items")
                + `. Usages: ${r.totalUsages} (${r.successfulUsages} successful, ${r.failedUsages} failed, ${r.skippedUsages} skipped).`;
            rows.replaceChildren(...r.items.map(i => el("tr", {},
                el("td", {}, i.fileName),
                el("td", {}, i.originalFileId),
                el("td", {}, i.assetMigrationResultType, firstLine(i.errorMessage)),
                el("td", {}, i.newFileLink ? el("a", { href: i.newFileLink, target: "_blank" }, i.newFileId) : i.newFileId),
                el("td", {}, i.assetUsages.map(u => el("div", {},
                    `${u.contentName} (${u.contentLink}, ${u.language}) ${u.propertyName}: ${u.propertyMigrationStatus}`, firstLine(u.errorMessage)))))));
            pageInfo.textContent = ` Page ${r.currentPage} of ${Math.max(r.totalPages, 1)} (${r.totalItems} items) `;
            prev.disabled = !r.hasPreviousPage;
            next.disabled = !r.hasNextPage;
        }

        function download() {
            return run(reportStatus, async () => {
                const response = await request(migrationUrl + "/DownloadMigrationReport", {}, true);
                const name = /filename=([^;]+)/.exec(response.headers.get("Content-Disposition"));
                const link = el("a", { href: URL.createObjectURL(await response.blob()), download: name ? name[1] : "migration-report.json" });
                link.click();
                setTimeout(() => URL.revokeObjectURL(link.href), 1000);
            });
        }

        function upload() {
            return run(reportStatus, async () => {
                // Without a file there is nothing to send, so the endpoint is not asked.
                if (!file.files[0]) {
                    throw new Error("Choose a report file to upload.");
                }
                const form = new FormData();
                form.append("file", file.files[0]);
                const firstPage = await request(migrationUrl + "/UploadMigrationReport", { method: "POST", body: form });
                uploaded = { name: file.files[0].name, items: JSON.parse(await file.files[0].text()) };
                // The first page comes unfiltered, so the filters are cleared to match it.
                filters.reset();
                showReport(firstPage);
            });
        }

        loadReport(1);
    }

    if (migrationUrl) {
        migrationScreen();
    } else {
        browserScreen();
    }
})();
