# Voucher expiry: removes each Hotspot user, with its active session, whose voucher is over.
# A voucher is over when the exp=YYYY-MM-DD HH:MM:SS in its comment has passed by the router's
# clock, or when its byte quota (limit-bytes-total) is used up.
:local stamp do={ :return [:tonum ([:pick $1 0 4] . [:pick $1 5 7] . [:pick $1 8 10] . [:pick $1 11 13] . [:pick $1 14 16] . [:pick $1 17 19])]; };
:local now [$stamp ([/system clock get date] . " " . [/system clock get time])];
:foreach u in=[/ip hotspot user find] do={
    :local over false;
    :local comment [:tostr [/ip hotspot user get $u comment]];
    :local at [:find $comment "exp="];
    :if ([:typeof $at] = "num") do={
        :local expiry [$stamp [:pick $comment ($at + 4) ($at + 23)]];
        :if (([:typeof $expiry] = "num") && ([:typeof $now] = "num") && ($expiry <= $now)) do={ :set over true; };
    };
    :local quota [/ip hotspot user get $u limit-bytes-total];
    :if (([:typeof $quota] = "num") && ($quota > 0) && (([/ip hotspot user get $u bytes-in] + [/ip hotspot user get $u bytes-out]) >= $quota)) do={ :set over true; };
    :if ($over) do={
        /ip hotspot active remove [find where user=[/ip hotspot user get $u name]];
        /ip hotspot user remove $u;
    };
};
