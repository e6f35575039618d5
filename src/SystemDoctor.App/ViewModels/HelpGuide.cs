/*
 * Builds the application's fixed set of help entries entirely from string literals and returns
 * them as one read-only list of 23 HelpTopic values. Each entry is built by passing, in order, a
 * short kebab-case key, a display title, a summary paragraph, a category label and two string
 * arrays. Nothing here reads files, settings or machine state, so the help text changes only when
 * these literals are edited. The list keeps the order in which the entries are written.
 */
using System;
using System.Collections.Generic;

namespace SystemDoctor.App.ViewModels;

/// <summary>
/// Static and stateless: the class holds no fields and offers only the factory below, so callers
/// never need to create or initialise it before use.
/// </summary>
internal static class HelpGuide
{
    /// <summary>
    /// Each call allocates a new array and new HelpTopic objects, so separate callers never share
    /// instances. Array.AsReadOnly wraps that array in a ReadOnlyCollection without copying it.
    /// Because the array is never kept anywhere else, the returned list cannot be added to, removed
    /// from or reordered. The keys are all distinct at present, but nothing here checks that, so a
    /// repeated key would pass unnoticed. Category labels are shared on purpose: "Autofix" appears
    /// on four entries, and "Personas" and "Security Posture" on two each. Arguments are
    /// positional, so their meaning depends on HelpTopic's constructor order.
    /// </summary>
    internal static IReadOnlyList<HelpTopic> Create() => Array.AsReadOnly(new HelpTopic[]
    {
        // Personas 
        new HelpTopic("doctor-personas", "Doctor — Who Is The Right Persona",
            "There are five Doctor personas. Pick the one that matches what you actually want done. They all read from the same baseline; they differ in what they hide and what they can act on.",
            "Personas",
            ["There are five personas. They differ in what they emphasise and what they can act on.", "Everybody reads from the same baseline; only the visible scope changes.", "If you only want one persona, choose Operator.", "Consumer — A home user. Mostly read-only. Friendly explanations, no jargon, no destructive actions."],
            ["Business — An SME owner or office manager. Light remediation, installed-apps adequacy, time synchronisation.", "Operator — A desktop support engineer. Inventory, storage drill-down, network exposure, connectivity diagnostics.", "Administrator — An IT admin. Adds DNS updates, certificates, and a session summary report."]),

        // Baseline
        new HelpTopic("doctor-baseline", "Doctor — How The Baseline Works",
            "The baseline is a snapshot of your PC's signals. The first analyse becomes the baseline; later analyses show what changed since then.",
            "Baseline",
            ["The first analyse is the baseline. Later analyses show changes since then.", "Click Analyse to drag in a fresh picture of the PC.", "Click Rebaseline when you want a new reference point.", "Storage, Health, Performance, Network, and Identity signals are captured."],
            ["After a major change you want to keep, press Rebaseline so future changes are measured from the new state.", "The Changes panel labels each item NEW, INCREASED, or REMOVED."]),

        // Security hardening 
        new HelpTopic("doctor-hardening", "Doctor — Security Hardening Posture",
            "Hardening checks surface gaps in baseline protections. Each row is a control, its state, and what to do about it.",
            "Security Posture",
            ["Hardening checks surface gaps in baseline protections such as download flagging or firewall coverage.", "Action guidance shows immediately next to the failing row.", "Recommendations does not duplicate every hardening row.", "UAC, Firewall, PowerShell script logging, WDAC audit, Attack-surface-reduction rules, Windows Hello for Business, Pwsh remote signing — checked."],
            ["A row shows When enabled, What loosens it, When safe to change, Verify.", "On non-Windows hosts the hardening service reports Blocked and there are no rows to act on."]),

        // Personas: startup + alerts
        new HelpTopic("doctor-persona-startup-alerts", "Doctor — Personas, Startup, And Desktop Alerts",
            "Status Bar gives a one-line summary; Health warnings raise a Windows desktop alert when an issue is detected at startup or analyse-time.",
            "Personas",
            ["Persona dropdown in the title bar controls which widgets are visible and where the context switches are available.", "Startup Items lists what runs when Windows registers and logs you in.", "Desktop alerts respect debounce so a single warning only fires once per 30 minutes.", "Status bar gives the one-line persona/baseline summary."],
            ["Health warnings raise a desktop alert; identical warnings within 30 minutes do not re-fire.", "Startup Items shows items found under HKCU/HKLM Run, RunOnce, and the Startup folder."]),

        // Doctor — Security Hardening Actions
        new HelpTopic("doctor-posture-actions", "Doctor — Security Hardening Actions",
            "Every hardening row carries a matching action. Acting is explicit — no tier escalates silently, and every action requires the host to already be elevated.",
            "Security Posture",
            ["Click Apply for the action that matches the row.", "Acting is administrator-gated; non-administrator hosts see Apply disabled.", "Flagging downloaded files (mark-of-the-web) does NOT silence executable files.", "Flag recent suspicious downloads — re-applies the internet zone marker."],
            ["Disable Remote Desktop — stops the listener, removes the firewall allow rule.", "Switch firewall profile to Block — Block on all three profiles; outbound unchanged."]),

        // Doctor — Planner And Reports
        new HelpTopic("doctor-planner-reports", "Doctor — Guided Plan And Reports",
            "The guided plan applies transparent shortcuts more quickly. The Blocked list and reports let you document what was done — and what could not be.",
            "Planner & Reports",
            ["Planner does not alter non-transparent rows; those carry the risk and verify columns instead.", "Blocked list explains why a row could not be acted because the service was marked unavailable.", "Reports panel exports the current analyse as JSON, Markdown, or plain text.", "Run guided plan — executes every transparent shortcut and reports applied/review/blocked."],
            ["The brief and session summary panels also rebuild automatically after running the plan.", "Easy mode keeps the interface focused on safe changes during non-enterprise fixes."]),

        // Doctor — Trend And Alerts
        new HelpTopic("doctor-trend", "Doctor — Trend, Boot, And Log Evidence",
            "Trend keeps three plain histories on disk: boots, persistent risk levels, and resolved/unresolved changes. Boot timing and recent logs add dates and numbers to symptoms.",
            "Trend",
            ["Boot timing separates kernel, boot loader, and Windows phases.", "Recent logs list the newest System and Application entries, plus an error count for the boot window.", "Alert rules are tunable thresholds, not locked policy.", "Persistent risks show the last 30 days as a colour-coded timeline."],
            ["Resolved issues and unresolved findings show what was fixed and what is still outstanding.", "Boot performance reports boot time, firmware phase, slowest services, and share figures."]),

        // UI Navigation
        new HelpTopic("ui-navigation", "User Interface Navigation",
            "The app follows a clean, three-part workspace layout. The sidebar handles navigation, the main center panel displays the active workspace, and the right panel is dedicated exclusively to Contextual Help.",
            "Getting Started",
            ["The workspace is divided into Command Deck, Main Workspace, and Help Panel.", "The left sidebar controls navigation and drag-to-reorder, while the right panel displays help instructions for your active screen.", "Left Sidebar: Tools are organized under clear categories (e.g., Assess, Secure, Maintain, Inspect). Use the drag handle ('::::' icon) to rearrange tools to your preferred order.", "Center Workspace: Displays the specialized tool interface and its Primary Actions at the bottom.", "Right Panel: Acts as an interactive user manual. It explains what the current workspace does, its operational guardrails, and includes specific tool instructions."],
            ["How to Use Help: To learn how to use a tool, simply select it in the sidebar. Its elite instructions and workflow rules will immediately populate in the Help Panel.", "The help panel follows your selection, so switching tools also switches the instructions shown."]),

        // Doctor — Guided Assessment
        new HelpTopic("doctor-doctor", "Doctor — Guided Assessment",
            "Doctor gathers machine metadata, system state, hardening info, and gives you clear, actionable advice.",
            "Doctor",
            ["Automatic System Snapshots: Captures hardware, OS, and network configuration.", "Security Hardening: Checks for compliance with security baselines.", "Safe Fixes: Apply explicit corrections for identified critical issues.", "Audit Log: Every applied change is logged with transaction and rollback IDs."],
            ["Run Analyse first; the other Doctor panels read from that snapshot.", "Review the suggested fixes before applying them; nothing is changed until you confirm."]),

        // Doctor — What It Checks
        new HelpTopic("checks-list", "Doctor — What It Checks",
            "A single Analyse drags back several signals and prints them with status colours and a one-line meaning each.",
            "What Is Checked",
            ["Storage: free space on each fixed drive, with colour-coded bands.", "Health: recent Critical/Error event log activity for System and Application.", "Performance: CPU load, memory, and disk pressure.", "Network: current IP, profile, and surface."],
            ["Each row carries a status (Healthy, Watch, Investigate, Critical) and a one-line meaning.", "Signals that don't apply to the current PC are hidden — desktop vs laptop, Wi-Fi vs Ethernet, etc."]),

        // Doctor — Suggested Next Steps
        new HelpTopic("suggested-actions", "Doctor — Suggested Next Steps",
            "Suggested Next Steps turns the analysis into actions you can take. The latest action is sent to the clipboard and remembered for the session.",
            "Suggested Actions",
            ["Actions are grouped — *Apply what's safe to apply* floats to the top when no other action is critical.", "Low-risk changes are surfaced quickly; higher-risk changes require confirmation.", "Hardening actions require administrator rights for enforced corrections.", "Hardening rows carry matching action — Flag downloads, Disable Remote Desktop, Switch firewall to Block."],
            ["Every action requires the host to already be elevated; non-administrator hosts see Apply disabled.", "The action log preserves the latest applied or skipped action for the session."]),

        // Doctor — Personas And Baselines
        new HelpTopic("personas-baselines", "Doctor — Personas And Baselines",
            "Personas change who the widgets are for. Baselines turn one analyse into the reference for the next.",
            "Personas & Baselines",
            ["Consumer — minimal set, friendly meanings, read-only mode.", "Business — adds installed apps, services, runtimes, time synchronisation.", "Operator — adds inventory, storage drill-down, network exposure, connectivity diagnostics.", "Administrator — adds DNS updates, certificates, full session summary."],
            ["Switching persona changes what is shown; the baseline stays the same.", "Press Rebaseline after a change you want to keep as the new reference."]),

        // Doctor — Trend And Audit
        new HelpTopic("trend-and-audit", "Doctor — Trend And Audit",
            "Every Doctor session is stamped with a transaction ID. The trend and audit panels read the saved history from disk and show how the PC has changed over time.",
            "Trend & Audit",
            ["Known Good is the snapshot you call a healthy PC; Suspicious runs a checks-only pass.", "Update products can stage an advisory plan — never executes without explicit confirmation.", "Cleanup advice opens Windows storage tools rather than deleting files directly.", "The audit log records when an action ran, what it targeted, and whether it succeeded."],
            ["Rollback IDs are recorded for backup-based actions where applicable.", "A session summary panel bundles the host's state, the latest analyse, and recent applied fixes for handover."]),

        // Auto-Fix & Remediation — overview
        new HelpTopic("autofix-overview", "Auto-Fix Mode: Overview & Safety",
            "Auto-Fix Mode is Doctor's one-click remediation path. It re-analyses the machine, picks the safe subset of suggested actions, executes them sequentially with per-action error handling, and records everything in the audit log. Nothing destructive runs here — reboot is never invoked, and registry/admin-equivalent actions are not in scope yet.",
            "Autofix",
            ["Re-analyses in place and only acts on the readable subset of the latest analysis.", "Per-action error handling — one failing step does not stop the rest.", "Every action is audit-logged with a transaction ID.", "Tiered automatically: standard for benign actions, elevated when Defender / Firewall / Update needs toggling."],
            ["Open the Doctor workspace and make sure you have run an analyse first.", "Click Auto-fix mode (one-click). The button lives in the Actions block.", "Read the inline result banner — it shows whether each action had a plan needed, could not run, or applied."]),

        // Auto-Fix & Remediation — how it works
        new HelpTopic("autofix-how-it-works", "Auto-Fix Mode: How It Works",
            "Behind the single button is a small planner. It picks the actions it is willing to run, orders them from highest priority (1) to lowest, and walks them one at a time. Each step is technical and subsystem-tagged so the recent log reads as a transparent transcript.",
            "Autofix",
            ["Only acts on actions that Doctor has marked transparent (transparent shortcuts).", "Orders by the action's reported priority number (1, 2, 3 …).", "Tier resolution — Standard for benign actions, Elevated for Defender / Firewall / Update.", "Audit log records applied, skipped (could not run), or no-op for every tile."],
            ["Analyse returns prints, store health, performance, network exposure, and hardening posture.", "From that analysis Doctor builds a SuggestedAction list. Each action carries title, meaning, technical wording, confidence, and backing commands."]),

        // Auto-Fix & Remediation — what it can do today
        new HelpTopic("autofix-today", "Auto-Fix Mode: What It Can Do Today",
            "Auto-Fix handles the tooling side of system hygiene. Recent version is a modest 15 minutes for cache and temp drains, ten minutes for component store repair and security metrics, sixty seconds for short steps. The full transparent set covers refreshing analysis and storage gathering, job bookkeeping, running diagnostics (DISM / SFC / Defender quick scan / runtime cache flush), and the established surface and hardening prompts.",
            "Autofix",
            ["Analyse + Store + Jobs — synchronous, refresh state, last sync timestamp.", "Diagnose — DISM CheckHealth, offline DISM health check, Defender quick scan, runtime cache flush, domain reachability.", "Cleanup — temp folders, Windows Update Delivery Optimization cache, Windows Installer patch cache, WinGet ephemeral cache — each with an age threshold so it is safe.", "Repair — component store scan and restore, System File Checker scan and restore."],
            ["Prompt for Remediation — keeps the cached plan and tells you to check the recent log.", "Critical security recommendations metric refresh."]),

        // Auto-Fix & Remediation — where it stops
        new HelpTopic("autofix-boundaries", "Auto-Fix Mode: Where It Stops",
            "Thoughtful boundaries are the priciple. Auto-Fix answers only the questions it can answer correctly. Everything synthetic, proprietary, or duplicated by a service already shipping in Doctor is excluded. The plan is then ordered and walked the same way the guided path is.",
            "Autofix",
            ["Transparent-only — anything not marked transparent (driver-gated) is left unheeded under a Not Applicable banner.", "No-op on already-healthy hosts — a clean OK result is fine and the audit log records the no-action.", "Re-download suggestion triggers a fresh analysis rather than running duplicate commands.", "Sensitive rows opened in operation prompts stay manual everywhere else."],
            ["Device driver state would require per-PnP-device enumeration.", "BIOS firmware was driver-gated (no safe generic remediation path)."]),

        // Application Fix
        new HelpTopic("application-fix", "Application Fix",
            "Application Fix diagnoses difficulties with selected application packages and executes planned remediation actions.",
            "Application Fix",
            ["Diagnoses failing application packages using Vcpp, DX, NuGet, .NET, WebView2, Particular, Teams, Office, and HP components.", "Executes standard winget upgrades or machine-scope fixes depending on root cause.", "Verifies app health interactively in the browser.", "Includes Ultimate One-Click Auto-Fix for absolute specific software stability."],
            ["Run the diagnosis first so the plan matches the actual root cause.", "Every executed fix is recorded in the audit log."]),

        // Network Inspector — Repair Tools
        new HelpTopic("network-repair", "Network Inspector: Network Repair Tools",
            "The Network Inspector provides both safe diagnostic and deep repair tools to fix Wi-Fi disconnects, DNS lookup failures, or VPN errors.",
            "Repair Tools",
            ["Safe Actions: System Traceroute (path targets for hops), Hosts File parser (inspect hosts entries).", "Deep Repair Toggles: Checkboxes to disable IPv6, reset IPsec Registry, reset Registry IP Filters, easily clear the ARP cache, toggle WINS netbios, or run deep DNS flushes.", "Live Preview Dialog contains before-and-after prompt panels to show exactly what the commands will change before running.", "Audit log records who triggered the repairs and what was applied."],
            ["Start with the safe actions; use the deep repair toggles only when the safe actions do not help.", "Some deep repairs need a restart before they take effect."]),

        // Windows Toolkit — Services
        new HelpTopic("windows-services", "Windows Toolkit: Services Inspection",
            "Read-only table of key Windows Services with state, start mode, and running state — ideal for inspecting crucial services like Clipboard, Spooler, Windows Update, and more.",
            "Inspect",
            ["Read-only table showing name, display name, status, start mode, and is-running booleans.", "Key crucial services include Print Spooler (Spooler), Windows Update (wuauserv), RPC (RpcSs), Clipboard (cbdhsvc), Audio, and Network List.", "A stopped service that should be running is the first thing to look for.", "Compare the start mode with the status to spot services that failed to start."],
            ["Nothing in this view starts, stops, or reconfigures a service.", "Use the Windows Services console when you need to change a service."]),

        // Interface Scale & UI Responsiveness
        new HelpTopic("ui-scaling", "UI Overview & Adaptive Responsiveness",
            "Doctor's interface sidebar (WorkspaceNavigator) is fully optimized for both wide and small windows. When Easy Mode (installer-like mode) is enabled, the layout locks to Compact Font Presentation (11 px bodies, 7-15 px secondary), and the tooltip tiles become visual indicators.",
            "Interface Scale",
            ["Resizing width/height instantly rearranges layout grids dynamically.", "Easy Mode (installer-like mode) is toggleable directly in high-contrast titlebar and settings popup.", "When Easy Mode (installer-like mode) is active: body font 11px, help text 7-15px.", "Toggling Easy Mode (installer-like mode) off restores standard professional scaling (15px body)."],
            ["Try a wider window if a workspace feels cramped.", "Switch Easy Mode off when you need the full professional layout."]),

        // Windows Toolkit — Apps
        new HelpTopic("windows-apps", "Windows Toolkit: Apps & Best Practices",
            "Read-only inventory of registered desktop apps, UWP/MSIX packages, and winget managed apps — essential for verifying Operator and Administrator persona guidelines.",
            "App Inventory",
            ["DESKTOP — registered desktop apps (HKLM + HKCU uninstall lists).", "PACKAGE — UWP / MSIX packages installed for the signed-in user.", "WINGET — winget managed apps.", "The inventory is read-only; nothing is installed or removed from here."],
            ["Use the Removal Browser when you need to uninstall something.", "Use Update Software when an app needs a newer version."]),

        // Features — Command Deck
        new HelpTopic("features-command-deck", "Feature Guide: Tool Command Deck",
            "Run any alongside tile with the footer button, or stage a setting alongside previews the effect before committing.",
            "Features",
            ["Setting alongside tiles stage past changes with live previews.", "Run button fires the action without navigating away.", "Each tile shows what it will change before you commit.", "Staged settings can be discarded before they are applied."],
            ["Use the ? button on a tile for a plain-English explanation.", "Results appear on the tile once the action finishes."])
    });
}
