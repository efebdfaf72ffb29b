#!/bin/sh
# Stand-in for the card vendor's scUtil.exe, on the card folder that SMARTCARD_DIR names:
#   scUtil.exe unblockpin ADMINKEY PIN          sets the user PIN (the file "pin")
#   scUtil.exe changeadminkey ADMINKEY NEWKEY   sets the admin key (the file "adminkey")
# Prints exactly "Success!" when ADMINKEY is the card's (no "adminkey": the factory key, 48 zeros).
key=$(cat "$SMARTCARD_DIR/adminkey" 2>/dev/null || echo 000000000000000000000000000000000000000000000000)
case "$1" in
	unblockpin) file=pin ;;
	changeadminkey) file=adminkey ;;
	*) echo "Unknown command: $1"; exit 1 ;;
esac
if [ $# -ne 3 ] || [ "$2" != "$key" ]; then
	echo "Authentication with the admin key failed"
	exit 1
fi
printf '%s' "$3" > "$SMARTCARD_DIR/$file" && printf 'Success!'
