// SharePoint stand-in: a CORE.JS of SharePoint 2007's LAYOUTS\<LCID> folder, which every portal page loads; start.sh
// copies it into .run/SharePoint/12/TEMPLATE/LAYOUTS/1033 and 1036, and the configuration wizard appends the tracking code.
function ProcessDefaultOnLoad() { }
