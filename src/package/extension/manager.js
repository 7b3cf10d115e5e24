// Placeholder background service worker: the extension's own logic is a separate program that this
// repository does not hold; the installer only ships and loads this folder.
