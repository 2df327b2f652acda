#!/bin/bash
# Stand-in for the BISuit master node: posts the SOAP call InvokeDataFlowTask(taskCategory, execCaseID, execTaskID, taskID)
# to the slave's ServiceAdapter.svc (basicHttpBinding). The master writes the EXEC_Execution / EXEC_Task rows before.
# Usage: master.sh TASKCATEGORY EXECCASEID EXECTASKID TASKID      or      master.sh Touch
URL=${BISUIT_SVC_URL:-http://127.0.0.1:8080/ServiceAdapter.svc}
NS=http://tempuri.org/
if [ "$1" = "Touch" ]; then
  OP=Touch; BODY="<Touch xmlns=\"$NS\"/>"
else
  OP=InvokeDataFlowTask
  BODY="<InvokeDataFlowTask xmlns=\"$NS\"><taskCategory>$1</taskCategory><execCaseID>$2</execCaseID><execTaskID>$3</execTaskID><taskID>$4</taskID></InvokeDataFlowTask>"
fi
curl -sS -m 600 -w '\nHTTP %{http_code}\n' -H 'Content-Type: text/xml; charset=utf-8' \
  -H "SOAPAction: \"${NS}IDataFlowTaskServiceContract/$OP\"" \
  --data "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>$BODY</s:Body></s:Envelope>" "$URL"
