<!-- Stand-in page of the web console's summary report (the web console is another program, not in this project);
     the IIS Express stand-in serves it as a static file, so the server's report warm-up gets an answer. -->
<html><body>Summary report (web console stand-in)</body></html>
