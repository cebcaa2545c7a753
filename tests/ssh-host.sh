#!/usr/bin/env bash
# Starts the real OpenSSH server that the tests and the example use: 127.0.0.1:2222 only,
# user sshtest with the password "pass 'word" in the group sudo. Run as root; safe to run again.
set -e
if [ ! -x /usr/sbin/sshd ] || ! command -v sudo >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server sudo
fi
id sshtest >/dev/null 2>&1 || useradd -m -s /bin/bash -G sudo sshtest
echo "sshtest:pass 'word" | chpasswd
if (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null; then
    exit 0
fi
dir=/run/galvaza-sshd
mkdir -p "$dir" /run/sshd
[ -f "$dir/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_key"
/usr/sbin/sshd -f /dev/null -o ListenAddress=127.0.0.1 -o Port=2222 -o HostKey="$dir/host_key" \
    -o PasswordAuthentication=yes -o PidFile="$dir/sshd.pid"
