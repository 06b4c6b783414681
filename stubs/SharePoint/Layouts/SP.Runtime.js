// Stand-in for SharePoint's SP.Runtime.js: nothing of it is used beyond its loading.
SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs("SP.Runtime.js");
