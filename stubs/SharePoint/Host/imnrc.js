// Stands in for SharePoint's IMNRC(name, element) presence call, which asks the Office presence
// client for the status of a SIP address and shows it on the image. No presence client runs here:
// the image keeps the status the page drew, and its tooltip names the address asked about.
function IMNRC(name, element) {
    element = element || window.event.srcElement;
    element.title += ' (' + name + ')';
}
