// Stand-in for SharePoint's SP.js: nothing of it is used beyond its loading.
SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs("SP.js");
