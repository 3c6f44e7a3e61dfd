#!/bin/sh
# Stand-in for the web browser, started by xdg-open through $BROWSER: it requests the page with the
# user's credentials (SELROREL_USER, any password), as a signed-in browser does, and follows
# redirects, such as the sign-in's way back to the launcher's loopback callback.
exec curl -sSL -o /dev/null -u "${SELROREL_USER:-spieler}:passwort" "$1"
