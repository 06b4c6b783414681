// Stand-in for SharePoint's CUI.js: nothing of it is used beyond its loading.
SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs("CUI.js");
